-- Mailboxes and their folders (WebSDK.Mail.Mailbox, MailboxFolder, FilterMailRule): folder
-- counts, flags and order, paged and searched message lists, prev/next lists, sent-mail rules.

---- Tables

-- Kept by the trigger on McMailboxMsg below.
ALTER TABLE dbo.McRsMailbox ADD COLUMN mb_usedSize bigint NOT NULL DEFAULT 0;
ALTER TABLE dbo.McMailboxFolder ADD COLUMN md_msgNum integer NOT NULL DEFAULT 0;
ALTER TABLE dbo.McMailboxFolder ADD COLUMN md_newMsgNum integer NOT NULL DEFAULT 0;
ALTER TABLE dbo.McMailboxFolder ADD COLUMN md_usedSize bigint NOT NULL DEFAULT 0;
-- MailboxFolder.FolderFlag; md_order NULL: no display order set (read as -1).
ALTER TABLE dbo.McMailboxFolder ADD COLUMN md_flag integer NOT NULL DEFAULT 0;
ALTER TABLE dbo.McMailboxFolder ADD COLUMN md_order integer;
-- mm_groupcode NULL (McMailboxMsgInsert sets none) is listed as mm_rsTime.
ALTER TABLE dbo.McMailboxMsg ADD COLUMN mm_summary text;
ALTER TABLE dbo.McMailboxMsg ADD COLUMN mm_groupcode timestamp;

-- The message list last paged with storePN, in its order (pn_no from 1), for prev/next: its
-- owner is the id the list was paged by (the folder for MailboxFolder.GetMessagesEx).
CREATE TABLE dbo.McMailboxMsgPN (
  pn_owner_id uuid NOT NULL,
  pn_no       integer NOT NULL,
  pn_mm_id    uuid NOT NULL,
  PRIMARY KEY (pn_owner_id, pn_no)
);

-- A message's folders (before and after) and their mailboxes recount their messages.
CREATE FUNCTION dbo.McMailboxMsgRecount() RETURNS trigger
LANGUAGE plpgsql AS $$
BEGIN
  UPDATE dbo.McMailboxFolder f SET
    md_msgNum = (SELECT count(*) FROM dbo.McMailboxMsg m WHERE m.md_id = f.md_id),
    md_newMsgNum = (SELECT count(*) FROM dbo.McMailboxMsg m WHERE m.md_id = f.md_id AND m.mm_new <> 0),
    md_usedSize = (SELECT coalesce(sum(m.mm_size), 0) FROM dbo.McMailboxMsg m WHERE m.md_id = f.md_id)
  WHERE f.md_id IN (OLD.md_id, NEW.md_id);
  UPDATE dbo.McRsMailbox b SET mb_usedSize = (SELECT coalesce(sum(f.md_usedSize), 0) FROM dbo.McMailboxFolder f WHERE f.mb_id = b.mb_id)
  WHERE b.mb_id IN (SELECT mb_id FROM dbo.McMailboxFolder WHERE md_id IN (OLD.md_id, NEW.md_id));
  RETURN NULL;
END $$;

CREATE TRIGGER McMailboxMsgRecount AFTER INSERT OR DELETE OR UPDATE OF md_id, mm_new, mm_size ON dbo.McMailboxMsg
  FOR EACH ROW EXECUTE FUNCTION dbo.McMailboxMsgRecount();

---- Mailboxes

-- The mailboxes the user has rights on, his own and the shared ones (Mail.UserMailbox).
CREATE FUNCTION dbo.McRsMailboxSelectByUser(userId uuid)
RETURNS TABLE (resourceId uuid, mb_owner_id uuid, mb_name text, mb_desc text, mb_usedSize bigint, mb_resourceType integer,
    accessFlag integer)
LANGUAGE sql STABLE AS $$
  SELECT b.mb_id, b.mb_owner_id, b.mb_name, coalesce(b.mb_desc, ''), b.mb_usedSize, b.mb_resourceType, r.accessFlag
  FROM dbo.McRsMailbox b JOIN dbo.McResourceRightsOfUser(userId) r ON r.resourceId = b.mb_id
  ORDER BY b.mb_order, b.mb_name;
$$;

CREATE FUNCTION dbo.McRsMailboxSelectById(id uuid) RETURNS SETOF dbo.McRsMailbox
LANGUAGE sql STABLE AS $$
  SELECT * FROM dbo.McRsMailbox WHERE mb_id = id;
$$;

-- The user's rights on a resource (his own and his groups', the highest counting); 0: none.
CREATE FUNCTION dbo.McspGetAccessFlag(userId uuid, resId uuid, OUT accessFlag integer)
LANGUAGE sql STABLE AS $$
  SELECT coalesce((SELECT r.accessFlag FROM dbo.McResourceRightsOfUser(userId) r WHERE r.resourceId = resId), 0);
$$;

---- Folders

CREATE FUNCTION dbo.McMailboxFolderSelectById(id uuid) RETURNS SETOF dbo.McMailboxFolder
LANGUAGE sql STABLE AS $$
  SELECT * FROM dbo.McMailboxFolder WHERE md_id = id;
$$;

CREATE FUNCTION dbo.McMailboxFolderInsert(mbId uuid, name text, parentId uuid) RETURNS uuid
LANGUAGE sql AS $$
  INSERT INTO dbo.McMailboxFolder (md_id, mb_id, md_parent, md_name) VALUES (gen_random_uuid(), mbId, parentId, name)
  RETURNING md_id;
$$;

-- NULL keeps the name or the parent.
CREATE FUNCTION dbo.McMailboxFolderUpdate(id uuid, name text, parentId uuid) RETURNS void
LANGUAGE sql AS $$
  UPDATE dbo.McMailboxFolder SET md_name = coalesce(name, md_name), md_parent = coalesce(parentId, md_parent) WHERE md_id = id;
$$;

-- The folder with its messages (its subfolders are the caller's); a root folder takes its
-- mailbox and the rights on it along (Mailbox.Remove).
CREATE FUNCTION dbo.McMailboxFolderDelete(id uuid) RETURNS void
LANGUAGE sql AS $$
  DELETE FROM dbo.McMailboxMsg WHERE md_id = id;
  DELETE FROM dbo.McResourceDomainUser WHERE resourceId IN
    (SELECT mb_id FROM dbo.McMailboxFolder WHERE md_id = id AND md_parent = '00000000-0000-0000-0000-000000000000');
  DELETE FROM dbo.McResourceAccessGroup WHERE resourceId IN
    (SELECT mb_id FROM dbo.McMailboxFolder WHERE md_id = id AND md_parent = '00000000-0000-0000-0000-000000000000');
  DELETE FROM dbo.McRsMailbox WHERE mb_id IN
    (SELECT mb_id FROM dbo.McMailboxFolder WHERE md_id = id AND md_parent = '00000000-0000-0000-0000-000000000000');
  DELETE FROM dbo.McMailboxFolder WHERE md_id = id;
$$;

CREATE FUNCTION dbo.McMailboxFolderDeleteAllMsg(id uuid) RETURNS void
LANGUAGE sql AS $$
  DELETE FROM dbo.McMailboxMsg WHERE md_id = id;
$$;

CREATE FUNCTION dbo.McMailboxMsgSelectByFolderId(folderId uuid) RETURNS SETOF dbo.McMailboxMsg
LANGUAGE sql STABLE AS $$
  SELECT * FROM dbo.McMailboxMsg WHERE md_id = folderId ORDER BY mm_rsTime DESC;
$$;

CREATE FUNCTION dbo.McMailboxMsgMove(id uuid, folderId uuid) RETURNS void
LANGUAGE sql AS $$
  UPDATE dbo.McMailboxMsg SET md_id = folderId WHERE mm_id = id;
$$;

-- The folder's unread messages received today (mm_rsTime is UTC), newest first (the Today page).
CREATE FUNCTION dbo.McMailboxMsgSelect4Today(folderId uuid) RETURNS SETOF dbo.McMailboxMsg
LANGUAGE sql STABLE AS $$
  SELECT * FROM dbo.McMailboxMsg WHERE md_id = folderId AND mm_new <> 0 AND mm_rsTime >= (now() AT TIME ZONE 'UTC')::date
  ORDER BY mm_rsTime DESC;
$$;

---- Paged and searched message lists

-- The T-SQL condition MailboxFolder builds, for PostgreSQL: its LIKE patterns are taken without
-- case (as SQL Server's collation does), with McspUtil.GetKeyword4Like's [%] [_] [[] escapes and
-- a backslash as a plain character; CONTAINS is dbo.contains (board.sql).
CREATE FUNCTION dbo.McMailboxMsgCond(cond text) RETURNS text
LANGUAGE plpgsql IMMUTABLE AS $$
DECLARE done text := ''; m text[];
BEGIN
  LOOP
    m := regexp_match(cond, $r$^(.*?) LIKE '((?:[^']|'')*)'(.*)\Z$r$);
    EXIT WHEN m IS NULL;
    done := done || m[1] || ' ILIKE ''' ||
      replace(replace(replace(replace(m[2], '\', '\\'), '[%]', '\%'), '[_]', '\_'), '[[]', '[') || '''';
    cond := m[3];
  END LOOP;
  RETURN done || cond;
END $$;

-- SQL Server's CONTAINS((col1, col2, ...), '"word*"'): the word in any of the columns.
CREATE FUNCTION dbo.contains(cols record, query text) RETURNS boolean
LANGUAGE plpgsql STABLE AS $$
BEGIN
  RETURN (SELECT coalesce(bool_or(dbo.contains(v, query)), false) FROM jsonb_each_text(to_jsonb(cols)) j(k, v));
END $$;

-- One page (from 1) of the messages of the folders that meet subQuery (NULL or '': all), in the order
-- orderBy names: a cursor with the count of all of them, then one with the page. pnOwner not NULL
-- stores the whole list in order as pnOwner's prev/next list.
CREATE FUNCTION dbo.McMailboxMsgPage(folders uuid[], pnOwner uuid, page integer, pageSize integer, orderBy text, subQuery text)
RETURNS SETOF refcursor
LANGUAGE plpgsql AS $$
DECLARE
  total refcursor;
  pagerows refcursor;
  q text := format('SELECT *, row_number() OVER (ORDER BY %s, mm_id) AS pn_no FROM (SELECT m.mm_id, m.fg_id, m.md_id, f.md_name,
      m.mm_fromName, m.mm_fromAddr, m.mm_sentTo, m.mm_subject, m.mm_priority, m.mm_attachNum, m.mm_new, m.mm_rsTime, m.mm_size,
      m.mm_msgFlag, m.mm_action, m.mm_actionTime, coalesce(m.mm_groupcode, m.mm_rsTime) AS mm_groupcode, m.mm_summary,
      m.mm_searchText, m.mm_searchTo, m.mm_searchCc
    FROM dbo.McMailboxMsg m JOIN dbo.McMailboxFolder f ON f.md_id = m.md_id WHERE m.md_id = ANY (%L::uuid[])) a WHERE %s',
    orderBy, folders, coalesce(nullif(dbo.McMailboxMsgCond(subQuery), ''), 'true'));
BEGIN
  IF pnOwner IS NOT NULL THEN
    DELETE FROM dbo.McMailboxMsgPN WHERE pn_owner_id = pnOwner;
    EXECUTE format('INSERT INTO dbo.McMailboxMsgPN SELECT %L::uuid, pn_no, mm_id FROM (%s) p', pnOwner, q);
  END IF;
  OPEN total FOR EXECUTE 'SELECT count(*)::integer FROM (' || q || ') c';
  RETURN NEXT total;
  OPEN pagerows FOR EXECUTE q || format(' ORDER BY pn_no LIMIT %s OFFSET %s', pageSize, greatest(page - 1, 0) * pageSize);
  RETURN NEXT pagerows;
END $$;

CREATE FUNCTION dbo.McMailboxMsgSelectPage(folderId uuid, page integer, pageSize integer, orderBy text, subQuery text)
RETURNS SETOF refcursor
LANGUAGE sql AS $$
  SELECT dbo.McMailboxMsgPage(ARRAY[folderId], NULL, page, pageSize, orderBy, subQuery);
$$;

CREATE FUNCTION dbo.McMailboxMsgSelectPageEx(folderId uuid, storePN integer, page integer, pageSize integer, orderBy text,
    subQuery text) RETURNS SETOF refcursor
LANGUAGE sql AS $$
  SELECT dbo.McMailboxMsgPage(ARRAY[folderId], CASE WHEN storePN <> 0 THEN folderId END, page, pageSize, orderBy, subQuery);
$$;

-- The folder and all folders under it.
CREATE FUNCTION dbo.McMailboxMsgSelectPageExWithSubFolder(folderId uuid, storePN integer, page integer, pageSize integer,
    orderBy text, subQuery text) RETURNS SETOF refcursor
LANGUAGE sql AS $$
  WITH RECURSIVE t AS (SELECT folderId AS md_id
    UNION SELECT f.md_id FROM dbo.McMailboxFolder f JOIN t ON f.md_parent = t.md_id)
  SELECT dbo.McMailboxMsgPage((SELECT array_agg(md_id) FROM t), CASE WHEN storePN <> 0 THEN folderId END, page, pageSize,
    orderBy, subQuery);
$$;

-- The messages before and after msgId in ownerId's stored list (none: NULL).
CREATE FUNCTION dbo.McMailboxMsgGetPrevNextByOwner(ownerId uuid, msgId uuid, OUT prevMsgId uuid, OUT nextMsgId uuid)
LANGUAGE sql STABLE AS $$
  SELECT (SELECT p.pn_mm_id FROM dbo.McMailboxMsgPN p WHERE p.pn_owner_id = ownerId AND p.pn_no = c.pn_no - 1),
    (SELECT p.pn_mm_id FROM dbo.McMailboxMsgPN p WHERE p.pn_owner_id = ownerId AND p.pn_no = c.pn_no + 1)
  FROM dbo.McMailboxMsgPN c WHERE c.pn_owner_id = ownerId AND c.pn_mm_id = msgId;
$$;

---- Sent-mail rules: McUserFilter2 is made in user.sql, loaded after this file.

CREATE FUNCTION dbo.McUserFilter2SelectOnlyUseByUser(userId uuid)
RETURNS TABLE (uf_id uuid, uf_name text, uf_use boolean, uf_target integer, uf_keyword text, uf_condition integer,
    uf_action integer, uf_action_info text, uf_sequence integer)
LANGUAGE plpgsql STABLE AS $$
BEGIN
  RETURN QUERY SELECT f.uf_id, f.uf_name, f.uf_use, f.uf_target, f.uf_keyword, f.uf_condition, f.uf_action, f.uf_action_info,
    f.uf_sequence FROM dbo.McUserFilter2 f WHERE f.du_id = userId AND f.uf_use ORDER BY f.uf_sequence;
END $$;
