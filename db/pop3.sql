-- External POP3 accounts of users (WebSDK.User.ExternalPop3, DomainUser.GetExternalPop3List) and
-- what their fetch into a folder reads: the target folder and the user's mailbox quota.

-- ep_pop3Pwd holds the password as the caller gives it: Blowfish/base64 (Crypt.CryptPassword)
-- when GlobalConfig.UseEncryptExtPop3Password is set. ep_msgList holds the UIDLs already
-- fetched, one per line, each ended by "\n".
CREATE TABLE dbo.McExternalPop3 (
  ep_id      uuid PRIMARY KEY,
  du_id      uuid NOT NULL,
  ep_name    text NOT NULL,
  ep_use     boolean NOT NULL,
  ep_server  text NOT NULL,
  ep_port    integer NOT NULL,
  ep_pop3Id  text NOT NULL,
  ep_pop3Pwd text NOT NULL,
  ep_mboxId  uuid NOT NULL,
  ep_option  integer NOT NULL,   -- ExternalPop3.Pop3Option: 0 remove, 1 keep on the server
  ep_msgList text
);

-- "use" is 0 or 1 (the wrappers pass an int); the SDK reads ep_use as a bool.
CREATE FUNCTION dbo.McExternalPop3Insert(userId uuid, name text, use integer, server text,
    port integer, pop3Id text, pop3Pwd text, mBoxId uuid, option integer) RETURNS void
LANGUAGE sql AS $$
  INSERT INTO dbo.McExternalPop3 (ep_id, du_id, ep_name, ep_use, ep_server, ep_port, ep_pop3Id,
      ep_pop3Pwd, ep_mboxId, ep_option, ep_msgList)
  VALUES (gen_random_uuid(), userId, name, use <> 0, server, port, pop3Id, pop3Pwd, mBoxId, option, '');
$$;

CREATE FUNCTION dbo.McExternalPop3SelectById(id uuid) RETURNS SETOF dbo.McExternalPop3
LANGUAGE sql AS $$
  SELECT * FROM dbo.McExternalPop3 WHERE ep_id = id;
$$;

CREATE FUNCTION dbo.McExternalPop3SelectByUser(userId uuid) RETURNS SETOF dbo.McExternalPop3
LANGUAGE sql AS $$
  SELECT * FROM dbo.McExternalPop3 WHERE du_id = userId ORDER BY ep_name;
$$;

-- Changes the settings and keeps the list of fetched UIDLs.
CREATE FUNCTION dbo.McExternalPop3Update(id uuid, name text, use integer, server text, port integer,
    pop3Id text, pop3Pwd text, mBoxId uuid, option integer) RETURNS void
LANGUAGE sql AS $$
  UPDATE dbo.McExternalPop3 SET ep_name = name, ep_use = use <> 0, ep_server = server,
    ep_port = port, ep_pop3Id = pop3Id, ep_pop3Pwd = pop3Pwd, ep_mboxId = mBoxId, ep_option = option
  WHERE ep_id = id;
$$;

CREATE FUNCTION dbo.McExternalPop3UpdateMsgList(id uuid, msgList text) RETURNS void
LANGUAGE sql AS $$
  UPDATE dbo.McExternalPop3 SET ep_msgList = msgList WHERE ep_id = id;
$$;

CREATE FUNCTION dbo.McExternalPop3Delete(id uuid) RETURNS void
LANGUAGE sql AS $$
  DELETE FROM dbo.McExternalPop3 WHERE ep_id = id;
$$;

-- The user's quota and what the messages in the folders of the mailboxes the user owns take
-- (called as T-SQL text: "exec dbo.McDomainUserGetMailboxUsage @Id").
CREATE FUNCTION dbo.McDomainUserGetMailboxUsage(id uuid)
RETURNS TABLE (du_permitMboxSize bigint, du_usedMboxSize bigint)
LANGUAGE sql AS $$
  SELECT u.du_permitMboxSize,
    (SELECT coalesce(sum(m.mm_size), 0)::bigint FROM dbo.McMailboxMsg m
       JOIN dbo.McMailboxFolder f ON f.md_id = m.md_id
       JOIN dbo.McRsMailbox b ON b.mb_id = f.mb_id
     WHERE b.mb_owner_id = id)
  FROM dbo.McDomainUser u WHERE u.du_id = id;
$$;
