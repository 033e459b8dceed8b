-- Synchronizácia entít číselníkov: eviduje čas poslednej zmeny entity.
-- Evidencia platí pre reláciu.
create or replace package pkClsEntitySync as
  procedure MarkChanged(pcEntity in varchar2);
  function LastChange(pcEntity in varchar2) return date;
  function ChangedSince(pcEntity in varchar2, pdSince in date) return number;
end pkClsEntitySync;
/
create or replace package body pkClsEntitySync as
  type tChanges is table of date index by varchar2(128);
  gChanges tChanges;

  function KeyOf(pcEntity in varchar2) return varchar2 is
  begin
    return upper(trim(pcEntity));
  end KeyOf;

  procedure MarkChanged(pcEntity in varchar2) is
  begin
    if KeyOf(pcEntity) is not null then
      gChanges(KeyOf(pcEntity)) := sysdate;
    end if;
  end MarkChanged;

  function LastChange(pcEntity in varchar2) return date is
  begin
    if KeyOf(pcEntity) is not null and gChanges.exists(KeyOf(pcEntity)) then
      return gChanges(KeyOf(pcEntity));
    end if;
    return null;
  end LastChange;

  function ChangedSince(pcEntity in varchar2, pdSince in date) return number is
  begin
    if LastChange(pcEntity) >= pdSince then
      return 1;
    end if;
    return 0;
  end ChangedSince;
end pkClsEntitySync;
/
