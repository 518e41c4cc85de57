-- Traffic reports (StgBase.McspReport): the IMAP, POP3, SMTP receive and SMTP send logs that the
-- mail servers write (nothing in this project does), with only the columns the sums read, and
-- their sums over [beginDate, endDate]: logCount rows and logSize bytes per group.

---- Tables

-- One IMAP session of a user of il_domain.
CREATE TABLE dbo.McImapLog (
  il_time   timestamp NOT NULL,
  il_domain text NOT NULL,
  il_size   integer NOT NULL
);

-- One POP3 session of a user of pl_domain.
CREATE TABLE dbo.McPop3Log (
  pl_time   timestamp NOT NULL,
  pl_domain text NOT NULL,
  pl_size   integer NOT NULL
);

-- One received mail: its recipient domain, the client's IP, the SMTP AUTH user (NULL: none).
CREATE TABLE dbo.McSmtprLog (
  rl_time   timestamp NOT NULL,
  rl_domain text NOT NULL,
  rl_ip     text NOT NULL,
  rl_authId text,
  rl_size   integer NOT NULL
);

-- One sent mail: sender and recipient domain, the SMTP error code (0: delivered).
CREATE TABLE dbo.McSmtpsLog (
  sl_time       timestamp NOT NULL,
  sl_fromDomain text NOT NULL,
  sl_toDomain   text NOT NULL,
  sl_errCode    integer NOT NULL,
  sl_size       integer NOT NULL
);

---- IMAP and POP3

CREATE FUNCTION dbo.McImapLogSelectDailySum(beginDate timestamp, endDate timestamp)
RETURNS TABLE (logDate date, logCount integer, logSize bigint)
LANGUAGE sql STABLE AS $$
  SELECT il_time::date, count(*)::integer, sum(il_size) FROM dbo.McImapLog
  WHERE il_time BETWEEN beginDate AND endDate GROUP BY 1 ORDER BY 1;
$$;

CREATE FUNCTION dbo.McImapLogSelectDomainSum(beginDate timestamp, endDate timestamp)
RETURNS TABLE (il_domain text, logCount integer, logSize bigint)
LANGUAGE sql STABLE AS $$
  SELECT il_domain, count(*)::integer, sum(il_size) FROM dbo.McImapLog
  WHERE il_time BETWEEN beginDate AND endDate GROUP BY 1 ORDER BY 1;
$$;

CREATE FUNCTION dbo.McPop3LogSelectDailySum(beginDate timestamp, endDate timestamp)
RETURNS TABLE (logDate date, logCount integer, logSize bigint)
LANGUAGE sql STABLE AS $$
  SELECT pl_time::date, count(*)::integer, sum(pl_size) FROM dbo.McPop3Log
  WHERE pl_time BETWEEN beginDate AND endDate GROUP BY 1 ORDER BY 1;
$$;

CREATE FUNCTION dbo.McPop3LogSelectDomainSum(beginDate timestamp, endDate timestamp)
RETURNS TABLE (pl_domain text, logCount integer, logSize bigint)
LANGUAGE sql STABLE AS $$
  SELECT pl_domain, count(*)::integer, sum(pl_size) FROM dbo.McPop3Log
  WHERE pl_time BETWEEN beginDate AND endDate GROUP BY 1 ORDER BY 1;
$$;

---- SMTP receive

CREATE FUNCTION dbo.McSmtprLogSelectDailySum(beginDate timestamp, endDate timestamp)
RETURNS TABLE (logDate date, logCount integer, logSize bigint)
LANGUAGE sql STABLE AS $$
  SELECT rl_time::date, count(*)::integer, sum(rl_size) FROM dbo.McSmtprLog
  WHERE rl_time BETWEEN beginDate AND endDate GROUP BY 1 ORDER BY 1;
$$;

CREATE FUNCTION dbo.McSmtprLogSelectDomainSum(beginDate timestamp, endDate timestamp)
RETURNS TABLE (rl_domain text, logCount integer, logSize bigint)
LANGUAGE sql STABLE AS $$
  SELECT rl_domain, count(*)::integer, sum(rl_size) FROM dbo.McSmtprLog
  WHERE rl_time BETWEEN beginDate AND endDate GROUP BY 1 ORDER BY 1;
$$;

CREATE FUNCTION dbo.McSmtprLogSelectIpSum(beginDate timestamp, endDate timestamp)
RETURNS TABLE (rl_ip text, logCount integer, logSize bigint)
LANGUAGE sql STABLE AS $$
  SELECT rl_ip, count(*)::integer, sum(rl_size) FROM dbo.McSmtprLog
  WHERE rl_time BETWEEN beginDate AND endDate GROUP BY 1 ORDER BY 1;
$$;

-- The authenticated mails by their SMTP AUTH user.
CREATE FUNCTION dbo.McSmtprLogSelectAuthSum(beginDate timestamp, endDate timestamp)
RETURNS TABLE (rl_authId text, logCount integer, logSize bigint)
LANGUAGE sql STABLE AS $$
  SELECT rl_authId, count(*)::integer, sum(rl_size) FROM dbo.McSmtprLog
  WHERE rl_time BETWEEN beginDate AND endDate AND rl_authId IS NOT NULL GROUP BY 1 ORDER BY 1;
$$;

-- The authenticated mails by their SMTP AUTH user and the client IP the user sent them from.
CREATE FUNCTION dbo.McSmtprLogSelectAuthSum2(beginDate timestamp, endDate timestamp)
RETURNS TABLE (rl_authId text, rl_ip text, logCount integer, logSize bigint)
LANGUAGE sql STABLE AS $$
  SELECT rl_authId, rl_ip, count(*)::integer, sum(rl_size) FROM dbo.McSmtprLog
  WHERE rl_time BETWEEN beginDate AND endDate AND rl_authId IS NOT NULL GROUP BY 1, 2 ORDER BY 1, 2;
$$;

---- SMTP send

CREATE FUNCTION dbo.McSmtpsLogSelectDailySum(beginDate timestamp, endDate timestamp)
RETURNS TABLE (logDate date, logCount integer, logSize bigint)
LANGUAGE sql STABLE AS $$
  SELECT sl_time::date, count(*)::integer, sum(sl_size) FROM dbo.McSmtpsLog
  WHERE sl_time BETWEEN beginDate AND endDate GROUP BY 1 ORDER BY 1;
$$;

-- By recipient domain.
CREATE FUNCTION dbo.McSmtpsLogSelectDomainSum(beginDate timestamp, endDate timestamp)
RETURNS TABLE (sl_toDomain text, logCount integer, logSize bigint)
LANGUAGE sql STABLE AS $$
  SELECT sl_toDomain, count(*)::integer, sum(sl_size) FROM dbo.McSmtpsLog
  WHERE sl_time BETWEEN beginDate AND endDate GROUP BY 1 ORDER BY 1;
$$;

CREATE FUNCTION dbo.McSmtpsLogSelectFromDomainSum(beginDate timestamp, endDate timestamp)
RETURNS TABLE (sl_fromDomain text, logCount integer, logSize bigint)
LANGUAGE sql STABLE AS $$
  SELECT sl_fromDomain, count(*)::integer, sum(sl_size) FROM dbo.McSmtpsLog
  WHERE sl_time BETWEEN beginDate AND endDate GROUP BY 1 ORDER BY 1;
$$;

-- The failed mails by recipient domain and error code.
CREATE FUNCTION dbo.McSmtpsLogSelectErrorDomain(beginDate timestamp, endDate timestamp)
RETURNS TABLE (sl_toDomain text, sl_errCode integer, logCount integer, logSize bigint)
LANGUAGE sql STABLE AS $$
  SELECT sl_toDomain, sl_errCode, count(*)::integer, sum(sl_size) FROM dbo.McSmtpsLog
  WHERE sl_time BETWEEN beginDate AND endDate AND sl_errCode <> 0 GROUP BY 1, 2 ORDER BY 1, 2;
$$;

-- As McSmtpsLogSelectErrorDomain, only the mails from fromDomain to toDomain that failed with errCode.
CREATE FUNCTION dbo.McSmtpsLogSelectErrorDomainEx(beginDate timestamp, endDate timestamp, fromDomain text,
    toDomain text, errCode integer)
RETURNS TABLE (sl_toDomain text, sl_errCode integer, logCount integer, logSize bigint)
LANGUAGE sql STABLE AS $$
  SELECT sl_toDomain, sl_errCode, count(*)::integer, sum(sl_size) FROM dbo.McSmtpsLog
  WHERE sl_time BETWEEN beginDate AND endDate AND sl_errCode <> 0
    AND sl_fromDomain = fromDomain AND sl_toDomain = toDomain AND sl_errCode = errCode
  GROUP BY 1, 2 ORDER BY 1, 2;
$$;
