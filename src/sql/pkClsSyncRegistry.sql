-- Register entít číselníkov, ktorých zmeny sa synchronizujú.
-- Register platí pre reláciu; hodnotou je čas zaregistrovania.
create or replace package pkClsSyncRegistry as
  procedure Register(pcEntity in varchar2);
  procedure Unregister(pcEntity in varchar2);
  function IsRegistered(pcEntity in varchar2) return number;
end pkClsSyncRegistry;
/
create or replace package body pkClsSyncRegistry as
  type tEntities is table of date index by varchar2(128);
  gEntities tEntities;

  function KeyOf(pcEntity in varchar2) return varchar2 is
  begin
    return upper(trim(pcEntity));
  end KeyOf;

  procedure Register(pcEntity in varchar2) is
  begin
    if KeyOf(pcEntity) is not null then
      gEntities(KeyOf(pcEntity)) := sysdate;
    end if;
  end Register;

  procedure Unregister(pcEntity in varchar2) is
  begin
    if KeyOf(pcEntity) is not null then
      gEntities.delete(KeyOf(pcEntity));
    end if;
  end Unregister;

  function IsRegistered(pcEntity in varchar2) return number is
  begin
    if KeyOf(pcEntity) is not null and gEntities.exists(KeyOf(pcEntity)) then
      return 1;
    end if;
    return 0;
  end IsRegistered;
end pkClsSyncRegistry;
/
