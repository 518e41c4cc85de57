-- A user's own settings (WebSDK.User: DomainUser, Signature, SignatureEx, AutoResponse,
-- ForwardOption, SpamOption, Sender, MailRule), mobile devices (WebSDK.Mobile.DeviceInfo) and web
-- login sessions (AuxLib.ConcurrentLogin). Loaded after schema.sql and procedures.sql.

---- Tables and columns

ALTER TABLE dbo.McDomain ADD COLUMN dm_flag integer;   -- Mcsp.DomainFlag

-- du_imapclient .. du_otpSecret are read by McspEx.McDomainUserSelectByAccount2.
ALTER TABLE dbo.McDomainUser
  ADD COLUMN du_useSignature  boolean NOT NULL DEFAULT false,
  ADD COLUMN du_textSignature text,
  ADD COLUMN du_htmlSignature text,
  ADD COLUMN du_imapclient    integer,
  ADD COLUMN du_pwdSetDate    timestamp,
  ADD COLUMN du_otpSecret     text;

-- A user's named signatures (SignatureEx); us_flag is SignatureEx.SigFlagType.
CREATE TABLE dbo.McUserSignature (
  us_id     uuid PRIMARY KEY,
  du_id     uuid NOT NULL,
  us_name   text NOT NULL,
  us_flag   integer NOT NULL,
  us_html   text NOT NULL,
  us_text   text NOT NULL,
  us_update timestamp NOT NULL
);

-- One automatic reply per user. ar_apply_week_s/_e carry only a time of day.
CREATE TABLE dbo.McAutoResponse (
  du_id           uuid PRIMARY KEY,
  ar_subject      text NOT NULL,
  ar_msg          text NOT NULL,
  ar_apply_type   integer NOT NULL,   -- AutoResponse.AutoResponseType
  ar_apply_date_s timestamp NOT NULL,
  ar_apply_date_e timestamp NOT NULL,
  ar_apply_week_s timestamp NOT NULL,
  ar_apply_week_e timestamp NOT NULL,
  ar_apply_week   integer NOT NULL    -- AutoResponse.AutoResponseWeek
);

-- A domain's discarded-spam notifier; the row is made by the first McDomainSpamNotifyUpdate.
CREATE TABLE dbo.McDomainSpamNotify (
  dm_id             uuid PRIMARY KEY,
  dmn_apply         integer NOT NULL,   -- 1: the notifier is in use
  dmn_week          integer NOT NULL,
  dmn_timeList      text,
  dmn_fromAddr      text,
  dmn_fromName      text,
  dmn_subject       text,
  dmn_bodyHtml      text,
  dmn_linkValidHour integer NOT NULL
);

-- Safe (ubw_isblack 0) and blocked (1) senders; ubw_itemType 1 domain, 2 mail address.
CREATE TABLE dbo.McUserBwList (
  ubw_id       uuid PRIMARY KEY,
  du_id        uuid NOT NULL,
  ubw_isblack  integer NOT NULL,
  ubw_itemType integer NOT NULL,
  ubw_item     text NOT NULL
);

-- Rules for received mail (McUserFilter) and sent mail (McUserFilter2); a user's rules are
-- numbered 1..n by uf_sequence.
CREATE TABLE dbo.McUserFilter (
  uf_id          uuid PRIMARY KEY,
  du_id          uuid NOT NULL,
  uf_name        text NOT NULL,
  uf_use         boolean NOT NULL,
  uf_target      integer NOT NULL,   -- MailRule.CompareFieldType
  uf_keyword     text NOT NULL,
  uf_condition   integer NOT NULL,   -- MailRule.OperatorType
  uf_action      integer NOT NULL,   -- MailRule.ActionType
  uf_action_info text NOT NULL,      -- for Move: the folder id
  uf_sequence    integer NOT NULL
);

CREATE TABLE dbo.McUserFilter2 (LIKE dbo.McUserFilter INCLUDING ALL);

-- ActiveSync: one sync key per user, device and folder; and the details a device reports.
CREATE TABLE dbo.AsSyncKeyCache (
  du_id         uuid NOT NULL,
  ak_deviceId   text NOT NULL,
  ak_deviceType text NOT NULL,
  ak_folderId   uuid NOT NULL,
  ak_syncKey    text,
  ak_firstTime  timestamp NOT NULL,
  ak_syncTime   timestamp NOT NULL,
  PRIMARY KEY (du_id, ak_deviceId, ak_folderId)
);

CREATE TABLE dbo.AsDeviceInfo (
  di_deviceId    text PRIMARY KEY,
  di_model       text NOT NULL,
  di_imei        text NOT NULL,
  di_friendlyname text NOT NULL,
  di_os          text NOT NULL,
  di_oslang      text NOT NULL,
  di_phonenumber text NOT NULL,
  di_remotewipe  integer NOT NULL DEFAULT 0   -- DeviceInfo.RemoteWipeStatus
);

-- One row per web session that is logged in (ConcurrentLogin).
CREATE TABLE dbo.McWebLoginUser (
  au_email          text NOT NULL,
  au_appname        text NOT NULL,
  au_sessionid      text NOT NULL,
  au_name           text,
  au_bcagent        text,
  au_logintime      timestamp NOT NULL,
  au_lastaccesstime timestamp NOT NULL,
  au_ip             text,
  PRIMARY KEY (au_sessionid, au_appname)
);

---- Users

-- A refcursor gives the user's row with every column of McDomainUser, and its domain's name.
CREATE FUNCTION dbo.McDomainUserSelectById(id uuid) RETURNS refcursor
LANGUAGE plpgsql AS $$
DECLARE c refcursor;
BEGIN
  OPEN c FOR SELECT u.*, d.dm_name FROM dbo.McDomainUser u JOIN dbo.McDomain d ON d.dm_id = u.dm_id
    WHERE u.du_id = id;
  RETURN c;
END $$;

-- The user of "userId@domain"; mail addresses compare without case.
CREATE FUNCTION dbo.McDomainUserSelectByUser(userId text, domain text) RETURNS refcursor
LANGUAGE plpgsql AS $$
DECLARE c refcursor;
BEGIN
  OPEN c FOR SELECT u.*, d.dm_name FROM dbo.McDomainUser u JOIN dbo.McDomain d ON d.dm_id = u.dm_id
    WHERE lower(u.du_userId) = lower(userId) AND lower(d.dm_name) = lower(domain);
  RETURN c;
END $$;

-- A NULL text or HTML keeps the stored one (Signature.UpdateEx sends only the apply flag).
CREATE FUNCTION dbo.McDomainUserUpdateSignature(id uuid, useSignature boolean, textSignature text,
    htmlSignature text) RETURNS void
LANGUAGE sql AS $$
  UPDATE dbo.McDomainUser SET du_useSignature = useSignature,
      du_textSignature = coalesce(textSignature, du_textSignature),
      du_htmlSignature = coalesce(htmlSignature, du_htmlSignature)
  WHERE du_id = id;
$$;

CREATE FUNCTION dbo.McDomainUserUpdateForward(id uuid, forward integer, forwardList text) RETURNS void
LANGUAGE sql AS $$
  UPDATE dbo.McDomainUser SET du_forward = forward, du_forwardList = forwardList WHERE du_id = id;
$$;

CREATE FUNCTION dbo.McDomainUserUpdateSpamOption(id uuid, spamOption integer) RETURNS void
LANGUAGE sql AS $$
  UPDATE dbo.McDomainUser SET du_SpamOption = spamOption WHERE du_id = id;
$$;

---- Named signatures

CREATE FUNCTION dbo.McUserSignatureSelectById(usId uuid) RETURNS SETOF dbo.McUserSignature
LANGUAGE sql AS $$
  SELECT * FROM dbo.McUserSignature WHERE us_id = usId;
$$;

CREATE FUNCTION dbo.McUserSignatureSelectByUser(duId uuid) RETURNS SETOF dbo.McUserSignature
LANGUAGE sql AS $$
  SELECT * FROM dbo.McUserSignature WHERE du_id = duId ORDER BY us_name;
$$;

CREATE FUNCTION dbo.McUserSignatureInsert(duId uuid, name text, flag integer, html text, text text)
RETURNS void
LANGUAGE sql AS $$
  INSERT INTO dbo.McUserSignature (us_id, du_id, us_name, us_flag, us_html, us_text, us_update)
  VALUES (gen_random_uuid(), duId, name, flag, html, McUserSignatureInsert.text, localtimestamp);
$$;

-- The update time is the time of this call.
CREATE FUNCTION dbo.McUserSignatureUpdate(usId uuid, name text, flag integer, html text, text text)
RETURNS void
LANGUAGE sql AS $$
  UPDATE dbo.McUserSignature SET us_name = name, us_flag = flag, us_html = html,
      us_text = McUserSignatureUpdate.text, us_update = localtimestamp
  WHERE us_id = usId;
$$;

CREATE FUNCTION dbo.McUserSignatureDelete(usId uuid) RETURNS void
LANGUAGE sql AS $$
  DELETE FROM dbo.McUserSignature WHERE us_id = usId;
$$;

---- Automatic reply

CREATE FUNCTION dbo.McAutoResponseSelectByUser(userId uuid) RETURNS SETOF dbo.McAutoResponse
LANGUAGE sql AS $$
  SELECT * FROM dbo.McAutoResponse WHERE du_id = userId;
$$;

CREATE FUNCTION dbo.McAutoResponseInsert(id uuid, subject text, msg text, applyType integer,
    applyStartDate timestamp, applyEndDate timestamp, applyStartWeek timestamp,
    applyEndWeek timestamp, applyWeek integer) RETURNS void
LANGUAGE sql AS $$
  INSERT INTO dbo.McAutoResponse (du_id, ar_subject, ar_msg, ar_apply_type, ar_apply_date_s,
      ar_apply_date_e, ar_apply_week_s, ar_apply_week_e, ar_apply_week)
  VALUES (id, subject, msg, applyType, applyStartDate, applyEndDate, applyStartWeek, applyEndWeek,
      applyWeek);
$$;

CREATE FUNCTION dbo.McAutoResponseUpdate(id uuid, subject text, msg text, applyType integer,
    applyStartDate timestamp, applyEndDate timestamp, applyStartWeek timestamp,
    applyEndWeek timestamp, applyWeek integer) RETURNS void
LANGUAGE sql AS $$
  UPDATE dbo.McAutoResponse SET ar_subject = subject, ar_msg = msg, ar_apply_type = applyType,
      ar_apply_date_s = applyStartDate, ar_apply_date_e = applyEndDate,
      ar_apply_week_s = applyStartWeek, ar_apply_week_e = applyEndWeek, ar_apply_week = applyWeek
  WHERE du_id = id;
$$;

---- Spam notifier of a domain

CREATE FUNCTION dbo.McDomainSpamNotifySelectById(id uuid) RETURNS SETOF dbo.McDomainSpamNotify
LANGUAGE sql AS $$
  SELECT * FROM dbo.McDomainSpamNotify WHERE dm_id = id;
$$;

CREATE FUNCTION dbo.McDomainSpamNotifyUpdate(dmId uuid, apply integer, week integer,
    timeList text, fromAddr text, fromName text, subject text, bodyHtml text,
    linkValidHour integer) RETURNS void
LANGUAGE sql AS $$
  INSERT INTO dbo.McDomainSpamNotify (dm_id, dmn_apply, dmn_week, dmn_timeList, dmn_fromAddr,
      dmn_fromName, dmn_subject, dmn_bodyHtml, dmn_linkValidHour)
  VALUES (dmId, apply, week, timeList, fromAddr, fromName, subject, bodyHtml, linkValidHour)
  ON CONFLICT (dm_id) DO UPDATE SET dmn_apply = EXCLUDED.dmn_apply, dmn_week = EXCLUDED.dmn_week,
      dmn_timeList = EXCLUDED.dmn_timeList, dmn_fromAddr = EXCLUDED.dmn_fromAddr,
      dmn_fromName = EXCLUDED.dmn_fromName, dmn_subject = EXCLUDED.dmn_subject,
      dmn_bodyHtml = EXCLUDED.dmn_bodyHtml, dmn_linkValidHour = EXCLUDED.dmn_linkValidHour;
$$;

---- Safe and blocked senders

CREATE FUNCTION dbo.McUserBwListSelectByUser(userId uuid, isBlack integer) RETURNS SETOF dbo.McUserBwList
LANGUAGE sql AS $$
  SELECT * FROM dbo.McUserBwList WHERE du_id = userId AND ubw_isblack = isBlack ORDER BY ubw_item;
$$;

CREATE FUNCTION dbo.McUserBwListInsert(userId uuid, isBlack integer, itemType integer, item text)
RETURNS void
LANGUAGE sql AS $$
  INSERT INTO dbo.McUserBwList (ubw_id, du_id, ubw_isblack, ubw_itemType, ubw_item)
  VALUES (gen_random_uuid(), userId, isBlack, itemType, item);
$$;

CREATE FUNCTION dbo.McUserBwListDelete(id uuid) RETURNS void
LANGUAGE sql AS $$
  DELETE FROM dbo.McUserBwList WHERE ubw_id = id;
$$;

---- Mail rules: McUserFilter* for received mail, McUserFilter2* (same forms) for sent mail

CREATE FUNCTION dbo.McUserFilterSelectByUser(userId uuid) RETURNS SETOF dbo.McUserFilter
LANGUAGE sql AS $$
  SELECT * FROM dbo.McUserFilter WHERE du_id = userId ORDER BY uf_sequence;
$$;

CREATE FUNCTION dbo.McUserFilterSelectById(id uuid) RETURNS SETOF dbo.McUserFilter
LANGUAGE sql AS $$
  SELECT * FROM dbo.McUserFilter WHERE uf_id = id;
$$;

CREATE FUNCTION dbo.McUserFilterInsert(userId uuid, name text, use integer, target integer,
    keyword text, condition integer, action integer, actionInfo text, seq integer) RETURNS void
LANGUAGE sql AS $$
  INSERT INTO dbo.McUserFilter (uf_id, du_id, uf_name, uf_use, uf_target, uf_keyword,
      uf_condition, uf_action, uf_action_info, uf_sequence)
  VALUES (gen_random_uuid(), userId, name, use <> 0, target, keyword, condition, action,
      actionInfo, seq);
$$;

CREATE FUNCTION dbo.McUserFilterUpdate(id uuid, name text, use integer, target integer,
    keyword text, condition integer, action integer, actionInfo text, seq integer) RETURNS void
LANGUAGE sql AS $$
  UPDATE dbo.McUserFilter SET uf_name = name, uf_use = use <> 0, uf_target = target,
      uf_keyword = keyword, uf_condition = condition, uf_action = action,
      uf_action_info = actionInfo, uf_sequence = seq
  WHERE uf_id = id;
$$;

-- The rules after the removed one move up, so the sequence stays 1..n.
CREATE FUNCTION dbo.McUserFilterDelete(id uuid, userId uuid) RETURNS void
LANGUAGE plpgsql AS $$
DECLARE seq integer;
BEGIN
  DELETE FROM dbo.McUserFilter WHERE uf_id = id AND du_id = userId RETURNING uf_sequence INTO seq;
  UPDATE dbo.McUserFilter SET uf_sequence = uf_sequence - 1 WHERE du_id = userId AND uf_sequence > seq;
END $$;

-- Moves a rule from oldSequence to newSequence, shifting the rules in between by one. A target
-- outside 1..max (MoveUp on the first rule, MoveDown on the last) leaves every rule in place.
CREATE FUNCTION dbo.McUserFilterSequenceUpdate(id uuid, userId uuid, oldSequence integer,
    newSequence integer) RETURNS void
LANGUAGE plpgsql AS $$
BEGIN
  IF newSequence < 1 OR newSequence > (SELECT max(uf_sequence) FROM dbo.McUserFilter WHERE du_id = userId) THEN
    RETURN;
  END IF;
  UPDATE dbo.McUserFilter SET uf_sequence = uf_sequence + sign(oldSequence - newSequence)::integer
  WHERE du_id = userId AND uf_id <> id
    AND uf_sequence BETWEEN least(oldSequence, newSequence) AND greatest(oldSequence, newSequence);
  UPDATE dbo.McUserFilter SET uf_sequence = newSequence WHERE uf_id = id AND du_id = userId;
END $$;

CREATE FUNCTION dbo.McUserFilter2SelectByUser(userId uuid) RETURNS SETOF dbo.McUserFilter2
LANGUAGE sql AS $$
  SELECT * FROM dbo.McUserFilter2 WHERE du_id = userId ORDER BY uf_sequence;
$$;

CREATE FUNCTION dbo.McUserFilter2SelectById(id uuid) RETURNS SETOF dbo.McUserFilter2
LANGUAGE sql AS $$
  SELECT * FROM dbo.McUserFilter2 WHERE uf_id = id;
$$;

CREATE FUNCTION dbo.McUserFilter2Insert(userId uuid, name text, use integer, target integer,
    keyword text, condition integer, action integer, actionInfo text, seq integer) RETURNS void
LANGUAGE sql AS $$
  INSERT INTO dbo.McUserFilter2 (uf_id, du_id, uf_name, uf_use, uf_target, uf_keyword,
      uf_condition, uf_action, uf_action_info, uf_sequence)
  VALUES (gen_random_uuid(), userId, name, use <> 0, target, keyword, condition, action,
      actionInfo, seq);
$$;

CREATE FUNCTION dbo.McUserFilter2Update(id uuid, name text, use integer, target integer,
    keyword text, condition integer, action integer, actionInfo text, seq integer) RETURNS void
LANGUAGE sql AS $$
  UPDATE dbo.McUserFilter2 SET uf_name = name, uf_use = use <> 0, uf_target = target,
      uf_keyword = keyword, uf_condition = condition, uf_action = action,
      uf_action_info = actionInfo, uf_sequence = seq
  WHERE uf_id = id;
$$;

CREATE FUNCTION dbo.McUserFilter2Delete(id uuid, userId uuid) RETURNS void
LANGUAGE plpgsql AS $$
DECLARE seq integer;
BEGIN
  DELETE FROM dbo.McUserFilter2 WHERE uf_id = id AND du_id = userId RETURNING uf_sequence INTO seq;
  UPDATE dbo.McUserFilter2 SET uf_sequence = uf_sequence - 1 WHERE du_id = userId AND uf_sequence > seq;
END $$;

CREATE FUNCTION dbo.McUserFilter2SequenceUpdate(id uuid, userId uuid, oldSequence integer,
    newSequence integer) RETURNS void
LANGUAGE plpgsql AS $$
BEGIN
  IF newSequence < 1 OR newSequence > (SELECT max(uf_sequence) FROM dbo.McUserFilter2 WHERE du_id = userId) THEN
    RETURN;
  END IF;
  UPDATE dbo.McUserFilter2 SET uf_sequence = uf_sequence + sign(oldSequence - newSequence)::integer
  WHERE du_id = userId AND uf_id <> id
    AND uf_sequence BETWEEN least(oldSequence, newSequence) AND greatest(oldSequence, newSequence);
  UPDATE dbo.McUserFilter2 SET uf_sequence = newSequence WHERE uf_id = id AND du_id = userId;
END $$;

---- Mobile devices

-- One row per device of the user, over the sync keys of all its folders.
CREATE FUNCTION dbo.AsSyncKeyCacheSelectDeviceByUser(duid uuid)
RETURNS TABLE (ak_deviceId text, ak_deviceType text, ak_firstTime timestamp, ak_syncTime timestamp)
LANGUAGE sql AS $$
  SELECT k.ak_deviceId, min(k.ak_deviceType), min(k.ak_firstTime), max(k.ak_syncTime)
  FROM dbo.AsSyncKeyCache k WHERE k.du_id = duid GROUP BY k.ak_deviceId ORDER BY k.ak_deviceId;
$$;

-- Drops the sync keys of every folder, so the device syncs afresh; its AsDeviceInfo row stays.
CREATE FUNCTION dbo.AsSyncKeyCacheDelete(duid uuid, deviceId text) RETURNS void
LANGUAGE sql AS $$
  DELETE FROM dbo.AsSyncKeyCache WHERE du_id = duid AND ak_deviceId = deviceId;
$$;

CREATE FUNCTION dbo.AsDeviceInfoSelect(deviceId text) RETURNS SETOF dbo.AsDeviceInfo
LANGUAGE sql AS $$
  SELECT * FROM dbo.AsDeviceInfo WHERE di_deviceId = deviceId;
$$;

CREATE FUNCTION dbo.AsDeviceInfoInsert(deviceId text, deviceModel text, deviceIMEI text,
    deviceName text, deviceOS text, deviceOSLang text, phoneNumber text) RETURNS void
LANGUAGE sql AS $$
  INSERT INTO dbo.AsDeviceInfo (di_deviceId, di_model, di_imei, di_friendlyname, di_os, di_oslang,
      di_phonenumber)
  VALUES (deviceId, deviceModel, deviceIMEI, deviceName, deviceOS, deviceOSLang, phoneNumber);
$$;

CREATE FUNCTION dbo.AsDeviceInfoSetRemoteWipe(deviceId text, remoteWipe integer) RETURNS void
LANGUAGE sql AS $$
  UPDATE dbo.AsDeviceInfo SET di_remotewipe = remoteWipe WHERE di_deviceId = deviceId;
$$;

---- Web login sessions

CREATE FUNCTION dbo.McWebLoginUserSelect(email text, appName text) RETURNS SETOF dbo.McWebLoginUser
LANGUAGE sql AS $$
  SELECT * FROM dbo.McWebLoginUser WHERE lower(au_email) = lower(email) AND au_appname = appName;
$$;

-- The session's last access starts at its login time; a session that logs in again replaces its row.
CREATE FUNCTION dbo.McWebLoginUserInsert(email text, appName text, sessionId text, name text,
    bcAgent text, loginTime timestamp, ip text) RETURNS void
LANGUAGE sql AS $$
  INSERT INTO dbo.McWebLoginUser (au_email, au_appname, au_sessionid, au_name, au_bcagent,
      au_logintime, au_lastaccesstime, au_ip)
  VALUES (email, appName, sessionId, name, bcAgent, loginTime, loginTime, ip)
  ON CONFLICT (au_sessionid, au_appname) DO UPDATE SET au_email = EXCLUDED.au_email,
      au_name = EXCLUDED.au_name, au_bcagent = EXCLUDED.au_bcagent,
      au_logintime = EXCLUDED.au_logintime, au_lastaccesstime = EXCLUDED.au_lastaccesstime,
      au_ip = EXCLUDED.au_ip;
$$;

CREATE FUNCTION dbo.McWebLoginUserDeleteByEmail(email text, appName text) RETURNS void
LANGUAGE sql AS $$
  DELETE FROM dbo.McWebLoginUser WHERE lower(au_email) = lower(email) AND au_appname = appName;
$$;

CREATE FUNCTION dbo.McWebLoginUserDeleteBySession(sessionId text, appName text) RETURNS void
LANGUAGE sql AS $$
  DELETE FROM dbo.McWebLoginUser WHERE au_sessionid = sessionId AND au_appname = appName;
$$;

-- existSession: the rows touched, 0 when the session's row is gone (the caller logs it out).
CREATE FUNCTION dbo.McWebLoginUserUpdate(sessionId text, appName text, OUT existSession integer)
LANGUAGE plpgsql AS $$
BEGIN
  UPDATE dbo.McWebLoginUser SET au_lastaccesstime = localtimestamp
  WHERE au_sessionid = sessionId AND au_appname = appName;
  GET DIAGNOSTICS existSession = ROW_COUNT;
END $$;

-- Sessions not seen for a day are taken as ended without a logout.
CREATE FUNCTION dbo.McWebLoginUserDeleteOld() RETURNS void
LANGUAGE sql AS $$
  DELETE FROM dbo.McWebLoginUser WHERE au_lastaccesstime < localtimestamp - interval '1 day';
$$;
