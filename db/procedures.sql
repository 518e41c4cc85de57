-- One function per stored procedure the SDK calls (load after schema.sql).
-- Parameter names are the C# wrapper's parameter names (folded to lower case); "desc" and
-- "order" are reserved words in PostgreSQL, so they are declared quoted and must be passed quoted.

---- Global configuration

CREATE FUNCTION dbo.McGlobalConfigGetValue(attrName text, OUT attrValue text)
LANGUAGE sql AS $$
  SELECT gc_attrvalue FROM dbo.McGlobalConfig WHERE gc_attrname = attrName;
$$;

-- Inserts the key when it is not there yet (PasswordPolicy.Update on a new database).
CREATE FUNCTION dbo.McGlobalConfigUpdate(attrName text, attrValue text) RETURNS void
LANGUAGE sql AS $$
  INSERT INTO dbo.McGlobalConfig (gc_attrname, gc_attrvalue) VALUES (attrName, attrValue)
  ON CONFLICT (gc_attrname) DO UPDATE SET gc_attrvalue = EXCLUDED.gc_attrvalue;
$$;

---- File groups, MIME map

CREATE FUNCTION dbo.McFileGroupSelectAll() RETURNS SETOF dbo.McFileGroup
LANGUAGE sql AS $$
  SELECT * FROM dbo.McFileGroup;
$$;

-- No match gives NULL; the wrappers then use "application/octet-stream" (by extension) or "" (by type).
CREATE FUNCTION dbo.McMimeMapSelectByExt(ext text, OUT mimeType text)
LANGUAGE sql AS $$
  SELECT mime_type FROM dbo.McMimeMap WHERE lower(mime_ext) = lower(ext);
$$;

CREATE FUNCTION dbo.McMimeMapSelectByType(mimeType text, OUT ext text)
LANGUAGE sql AS $$
  SELECT min(mime_ext) FROM dbo.McMimeMap WHERE lower(mime_type) = lower(mimeType);
$$;

---- Domains, users, access groups

-- Also creates the domain's "Domain Users" access group (ag_type 20), the group
-- AuxLib.DomainUser.GetDomainUsersAccessGroup looks for; no other call creates one.
CREATE FUNCTION dbo.McDomainInsert(name text, "desc" text) RETURNS uuid
LANGUAGE plpgsql AS $$
DECLARE id uuid := gen_random_uuid();
BEGIN
  INSERT INTO dbo.McDomain (dm_id, dm_name, dm_desc) VALUES (id, name, "desc");
  INSERT INTO dbo.McAccessGroup (ag_id, dm_id, ag_name, ag_desc, ag_type)
    VALUES (gen_random_uuid(), id, 'Domain Users', '', 20);
  RETURN id;
END $$;

CREATE FUNCTION dbo.McAccessGroupSelectByDomain(domainId uuid) RETURNS SETOF dbo.McAccessGroup
LANGUAGE sql AS $$
  SELECT * FROM dbo.McAccessGroup WHERE dm_id = domainId;
$$;

-- A member already in the group stays (Organization.RebuildAccessGroup adds everyone again).
CREATE FUNCTION dbo.McAccessGroupUserInsert(groupId uuid, userId uuid) RETURNS void
LANGUAGE sql AS $$
  INSERT INTO dbo.McAccessGroupUser (ag_id, du_id) VALUES (groupId, userId) ON CONFLICT DO NOTHING;
$$;

CREATE FUNCTION dbo.McDomainUserInsert(domainId uuid, userId text, name text, password text,
    status integer, forward integer, forwardList text, permitMboxSize bigint,
    spamOption integer, permitProtocol integer, permitFboxSize bigint) RETURNS uuid
LANGUAGE sql AS $$
  INSERT INTO dbo.McDomainUser (du_id, dm_id, du_userId, du_name, du_pwd, du_status, du_forward,
      du_forwardList, du_permitMboxSize, du_SpamOption, du_permitProtocol, du_permitFboxSize)
  VALUES (gen_random_uuid(), domainId, userId, name, password, status, forward,
      forwardList, permitMboxSize, spamOption, permitProtocol, permitFboxSize)
  RETURNING du_id;
$$;

-- Removes the user with everything it owns and every right and membership it has.
CREATE FUNCTION dbo.McDomainUserDelete(id uuid) RETURNS void
LANGUAGE sql AS $$
  DELETE FROM dbo.McResourceDomainUser WHERE du_id = id OR resourceId IN (
      SELECT mb_id FROM dbo.McRsMailbox WHERE mb_owner_id = id
      UNION SELECT ab_id FROM dbo.McRsAddressBook WHERE ab_owner_id = id
      UNION SELECT fb_id FROM dbo.McRsFilebox WHERE fb_owner_id = id
      UNION SELECT c_id FROM dbo.McRsCalendar WHERE c_owner_id = id);
  DELETE FROM dbo.McMailboxFolder
    WHERE mb_id IN (SELECT mb_id FROM dbo.McRsMailbox WHERE mb_owner_id = id);
  DELETE FROM dbo.McRsMailbox WHERE mb_owner_id = id;
  DELETE FROM dbo.McRsAddressBook WHERE ab_owner_id = id;
  DELETE FROM dbo.McRsFilebox WHERE fb_owner_id = id;
  DELETE FROM dbo.McRsCalendar WHERE c_owner_id = id;
  DELETE FROM dbo.McAccessGroupUser WHERE du_id = id;
  DELETE FROM dbo.McUserWebProfile WHERE du_id = id;
  DELETE FROM dbo.McDomainUser WHERE du_id = id;
$$;

---- Resources (mailboxes, address books, fileboxes, calendars) and rights on them

CREATE FUNCTION dbo.McResourceDomainUserInsert(userId uuid, resourceId uuid, accessFlag integer)
RETURNS void
LANGUAGE sql AS $$
  INSERT INTO dbo.McResourceDomainUser (du_id, resourceId, accessFlag)
  VALUES (McResourceDomainUserInsert.userId, McResourceDomainUserInsert.resourceId,
          McResourceDomainUserInsert.accessFlag);
$$;

-- A new mailbox gets its root folder (md_parent = empty GUID), named like the mailbox.
CREATE FUNCTION dbo.McRsMailboxInsert(ownerId uuid, name text, "desc" text, resType integer,
    "order" integer) RETURNS uuid
LANGUAGE plpgsql AS $$
DECLARE id uuid := gen_random_uuid();
BEGIN
  INSERT INTO dbo.McRsMailbox (mb_id, mb_owner_id, mb_name, mb_desc, mb_resourceType, mb_order)
    VALUES (id, ownerId, name, "desc", resType, "order");
  INSERT INTO dbo.McMailboxFolder (md_id, mb_id, md_parent, md_name)
    VALUES (gen_random_uuid(), id, '00000000-0000-0000-0000-000000000000', name);
  RETURN id;
END $$;

CREATE FUNCTION dbo.McMailboxFolderSelectByMbId(mbId uuid) RETURNS SETOF dbo.McMailboxFolder
LANGUAGE sql AS $$
  SELECT * FROM dbo.McMailboxFolder WHERE mb_id = mbId;
$$;

CREATE FUNCTION dbo.McRsAddressBookInsert(ownerId uuid, name text, "desc" text, resType integer)
RETURNS uuid
LANGUAGE sql AS $$
  INSERT INTO dbo.McRsAddressBook (ab_id, ab_owner_id, ab_name, ab_desc, ab_resourceType)
  VALUES (gen_random_uuid(), ownerId, name, "desc", resType)
  RETURNING ab_id;
$$;

-- A new filebox gets its root folder (fd_parent = empty GUID), named like the filebox.
CREATE FUNCTION dbo.McRsFileboxInsert(ownerId uuid, name text, "desc" text, resType integer,
    maxSize bigint, guestPermit integer, guestPwd text, guestAccess integer) RETURNS uuid
LANGUAGE plpgsql AS $$
DECLARE id uuid := gen_random_uuid();
BEGIN
  INSERT INTO dbo.McRsFilebox (fb_id, fb_owner_id, fb_name, fb_desc, fb_resourceType, fb_maxSize,
      fb_guestPermit, fb_guestPwd, fb_guestAccess)
  VALUES (id, ownerId, name, "desc", resType, maxSize, guestPermit, guestPwd, guestAccess);
  INSERT INTO dbo.McFileboxFolder (fd_id, fb_id, fd_parent, fd_name)
    VALUES (gen_random_uuid(), id, '00000000-0000-0000-0000-000000000000', name);
  RETURN id;
END $$;

CREATE FUNCTION dbo.McRsCalendarInsert(ownerId uuid, name text, "desc" text, resType integer)
RETURNS uuid
LANGUAGE sql AS $$
  INSERT INTO dbo.McRsCalendar (c_id, c_owner_id, c_name, c_desc, c_resourceType)
  VALUES (gen_random_uuid(), ownerId, name, "desc", resType)
  RETURNING c_id;
$$;

---- Web profile, web operation log

CREATE FUNCTION dbo.McUserWebProfileSelectById(id uuid) RETURNS SETOF dbo.McUserWebProfile
LANGUAGE sql AS $$
  SELECT * FROM dbo.McUserWebProfile WHERE du_id = id;
$$;

-- A user has no profile row until the first save.
CREATE FUNCTION dbo.McUserWebProfileUpdate(id uuid, configXml text, todayXml text) RETURNS void
LANGUAGE sql AS $$
  INSERT INTO dbo.McUserWebProfile (du_id, pf_configxml, pf_todayxml) VALUES (id, configXml, todayXml)
  ON CONFLICT (du_id) DO UPDATE
    SET pf_configxml = EXCLUDED.pf_configxml, pf_todayxml = EXCLUDED.pf_todayxml;
$$;

CREATE FUNCTION dbo.McWebAccessOperationLogInsert(loginAddr text, clientIp text, pageName text,
    operation text, "desc" text) RETURNS void
LANGUAGE sql AS $$
  INSERT INTO dbo.McWebAccessOperationLog (wo_loginAddr, wo_clientIp, wo_pageName, wo_operation, wo_desc)
  VALUES (loginAddr, clientIp, pageName, operation, "desc");
$$;
