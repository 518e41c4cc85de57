-- Boards (articles, comments, attachments, subscriptions, read marks), fileboxes (folders, files,
-- guest subscriptions) and mailbox-import registration: the tables and functions of
-- WebSDK.Board (UserBoard, CommentEx, Attachment, BoardNotice) and WebSDK.Filebox (UserFilebox,
-- FileboxFolder.AddFile), plus the test data wrappers those jobs need rows from.

---- Tables

-- Group rights on a resource, beside McResourceDomainUser's rights of single users.
CREATE TABLE IF NOT EXISTS dbo.McResourceAccessGroup (
  ag_id      uuid NOT NULL,
  resourceId uuid NOT NULL,
  accessFlag integer NOT NULL,
  PRIMARY KEY (ag_id, resourceId)
);

-- The domain's board space (-1: no limit).
ALTER TABLE dbo.McDomain ADD COLUMN IF NOT EXISTS dm_maxBoard bigint NOT NULL DEFAULT -1;

-- A board belongs to a domain (b_owner_id = dm_id). b_usedSize/b_articleNum are kept by the
-- insert functions below.
CREATE TABLE dbo.McRsBoard (
  b_id           uuid PRIMARY KEY,
  b_owner_id     uuid NOT NULL,
  b_foldername   text,
  b_name         text NOT NULL,
  b_desc         text NOT NULL,
  b_resourceType integer NOT NULL,
  b_boardType    integer NOT NULL,   -- Board.BoardType
  b_flag         integer NOT NULL,   -- Board.BoardFlag (4: left out of the search across boards)
  b_order        integer NOT NULL,
  b_usedSize     bigint NOT NULL DEFAULT 0,
  b_articleNum   integer NOT NULL DEFAULT 0
);

-- An article: bt_thread is the id of its thread's first article, bt_depth its reply depth.
CREATE TABLE dbo.McBoardThread (
  bt_id           serial PRIMARY KEY,
  b_id            uuid NOT NULL,
  bt_thread       integer NOT NULL,
  bt_depth        integer NOT NULL DEFAULT 0,
  bt_writer_id    text NOT NULL,
  bt_writer_name  text NOT NULL,
  bt_flag         integer NOT NULL,
  bt_title        text NOT NULL,
  bt_content      text,
  bt_searchtext   text,
  bt_groupcode    uuid,
  bt_write_date   timestamp NOT NULL DEFAULT localtimestamp,
  bt_readcount    integer NOT NULL DEFAULT 0,
  bt_commentcount integer NOT NULL DEFAULT 0,
  bt_filecount    integer NOT NULL DEFAULT 0,
  bt_recommend    integer NOT NULL DEFAULT 0
);

-- Which user has read which article.
CREATE TABLE dbo.McBoardRead (
  du_id uuid NOT NULL,
  bt_id integer NOT NULL,
  PRIMARY KEY (du_id, bt_id)
);

-- bc_qid: on Q&A boards the question a comment answers; a question has its own id.
CREATE TABLE dbo.McBoardComment (
  bc_id           serial PRIMARY KEY,
  bt_id           integer NOT NULL,
  bc_writer_id    text NOT NULL,
  bc_writer_name  text NOT NULL,
  bc_comment      text NOT NULL,
  bc_write_date   timestamp NOT NULL DEFAULT localtimestamp,
  bc_qid          integer NOT NULL,
  bc_qwriter_id   text,
  bc_qwriter_name text,
  bc_flag         integer NOT NULL DEFAULT 0
);

-- An attachment: its data file is FileGroup.GetDataFilePath(fg_id, bf_id).
CREATE TABLE dbo.McBoardFile (
  bf_id   uuid PRIMARY KEY,
  bt_id   integer NOT NULL,
  fg_id   uuid NOT NULL,
  bf_type integer NOT NULL,   -- Attachment.AttachType: 1 attachment, 2 inline
  bf_name text NOT NULL,
  bf_size bigint NOT NULL
);

CREATE TABLE dbo.McBoardSubscribe (
  b_id    uuid NOT NULL,
  du_id   uuid NOT NULL,
  bs_flag integer NOT NULL,
  PRIMARY KEY (b_id, du_id)
);

-- Kept by McFileboxFileInsert.
ALTER TABLE dbo.McRsFilebox ADD COLUMN fb_usedSize bigint NOT NULL DEFAULT 0;
ALTER TABLE dbo.McRsFilebox ADD COLUMN fb_fileNum integer NOT NULL DEFAULT 0;

-- A filebox's root folder has fd_parent = the empty GUID.
CREATE TABLE dbo.McFileboxFolder (
  fd_id     uuid PRIMARY KEY,
  fb_id     uuid NOT NULL,
  fd_parent uuid NOT NULL,
  fd_name   text NOT NULL
);

-- The system filebox (owned by no user): PermitSendEx.LoadConfig shows its usage, and its root
-- folder takes the files MailboxFolder.RegisterImport stores.
INSERT INTO dbo.McRsFilebox (fb_id, fb_owner_id, fb_name, fb_desc, fb_resourceType, fb_maxSize, fb_guestPermit, fb_guestPwd,
    fb_guestAccess)
  VALUES ('6ffb1f9e-30db-4e64-b2cd-4843959fb2ba', '00000000-0000-0000-0000-000000000000', 'System', '', 1, -1, 0, '', 0);
INSERT INTO dbo.McFileboxFolder (fd_id, fb_id, fd_parent, fd_name)
  VALUES ('d1195527-8790-43c5-926d-3718548502bb', '6ffb1f9e-30db-4e64-b2cd-4843959fb2ba', '00000000-0000-0000-0000-000000000000',
    'System');

-- A file: its data file is FileGroup.GetDataFilePath(fg_id, fl_id).
CREATE TABLE dbo.McFileboxFile (
  fl_id         uuid PRIMARY KEY,
  fg_id         uuid NOT NULL,
  fd_id         uuid NOT NULL,
  fl_name       text NOT NULL,
  fl_size       bigint NOT NULL,
  fl_creator    text,
  fl_desc       text,
  fl_createTime timestamp NOT NULL DEFAULT (now() AT TIME ZONE 'utc')
);

-- A user's guest subscription to a filebox: the name the user gives it, the password kept for it.
CREATE TABLE dbo.McFileboxGuestSubscribe (
  du_id       uuid NOT NULL,
  fb_id       uuid NOT NULL,
  fb_name     text NOT NULL,
  fb_guestPwd text,
  PRIMARY KEY (du_id, fb_id)
);

-- A file (in the import filebox folder) to import into a mail folder.
CREATE TABLE dbo.McMailboxImport (
  mi_id       uuid PRIMARY KEY DEFAULT gen_random_uuid(),
  mi_mailAddr text NOT NULL,
  md_id       uuid NOT NULL,
  md_name     text,
  fl_id       uuid NOT NULL,
  mi_flag     integer NOT NULL,
  mi_time     timestamp NOT NULL DEFAULT localtimestamp
);

---- Rights

-- A user's rights on each resource: his own and his access groups', the highest one counting.
CREATE FUNCTION dbo.McResourceRightsOfUser(userId uuid) RETURNS TABLE (resourceId uuid, accessFlag integer)
LANGUAGE sql STABLE AS $$
  SELECT r.resourceId, max(r.accessFlag) FROM (
    SELECT resourceId, accessFlag FROM dbo.McResourceDomainUser WHERE du_id = userId
    UNION ALL
    SELECT g.resourceId, g.accessFlag FROM dbo.McResourceAccessGroup g
      JOIN dbo.McAccessGroupUser u ON u.ag_id = g.ag_id WHERE u.du_id = userId) r
  GROUP BY r.resourceId;
$$;

---- Boards

CREATE FUNCTION dbo.McRsBoardSelectByUser(userid uuid)
RETURNS TABLE (resourceId uuid, b_name text, b_resourceType integer, b_boardType integer, b_usedSize bigint,
    b_articleNum integer, b_flag integer, accessFlag integer, b_foldername text)
LANGUAGE sql STABLE AS $$
  SELECT b.b_id, b.b_name, b.b_resourceType, b.b_boardType, b.b_usedSize, b.b_articleNum, b.b_flag,
      r.accessFlag, b.b_foldername
  FROM dbo.McRsBoard b JOIN dbo.McResourceRightsOfUser(userid) r ON r.resourceId = b.b_id
  ORDER BY b.b_order, b.b_name;
$$;

-- Per readable board, the articles since beginDate that the user has not read (boards without
-- any are left out).
CREATE FUNCTION dbo.McRsBoardSelectByUserEx(userid uuid, beginDate timestamp)
RETURNS TABLE (b_id uuid, newthread integer)
LANGUAGE sql STABLE AS $$
  SELECT t.b_id, count(*)::integer FROM dbo.McBoardThread t
    JOIN dbo.McResourceRightsOfUser(userid) r ON r.resourceId = t.b_id AND (r.accessFlag & 1) > 0
  WHERE t.bt_write_date >= beginDate
    AND NOT EXISTS (SELECT 1 FROM dbo.McBoardRead x WHERE x.du_id = userid AND x.bt_id = t.bt_id)
  GROUP BY t.b_id;
$$;

CREATE FUNCTION dbo.McBoardSubscribeSelectByUser(userId uuid)
RETURNS TABLE (b_id uuid, b_name text, b_desc text, b_boardType integer, b_usedSize bigint,
    b_articleNum integer, b_flag integer, b_foldername text)
LANGUAGE sql STABLE AS $$
  SELECT b.b_id, b.b_name, b.b_desc, b.b_boardType, b.b_usedSize, b.b_articleNum, b.b_flag, b.b_foldername
  FROM dbo.McBoardSubscribe s JOIN dbo.McRsBoard b ON b.b_id = s.b_id
  WHERE s.du_id = userId ORDER BY b.b_order, b.b_name;
$$;

CREATE FUNCTION dbo.McDomainGetBoardInfo(domainId uuid, OUT maxSize bigint, OUT usedSize bigint)
LANGUAGE sql STABLE AS $$
  SELECT d.dm_maxBoard, coalesce((SELECT sum(b_usedSize) FROM dbo.McRsBoard WHERE b_owner_id = d.dm_id), 0)::bigint
  FROM dbo.McDomain d WHERE d.dm_id = domainId;
$$;

-- One page (from 1) of the articles of the boards the user may read that meet cond, newest
-- first: a cursor with the count of all of them, then one with the page.
CREATE FUNCTION dbo.McBoardThreadPage(userId uuid, cond text, page integer, pageSize integer)
RETURNS SETOF refcursor
LANGUAGE plpgsql AS $$
DECLARE
  total refcursor;
  pagerows refcursor;
  q text := format('SELECT * FROM (SELECT t.bt_id, t.b_id, b.b_name, b.b_flag, t.bt_depth, t.bt_writer_id,
      t.bt_writer_name, t.bt_title, t.bt_searchtext, t.bt_readcount, t.bt_write_date, t.bt_commentcount,
      t.bt_filecount, t.bt_flag, t.bt_recommend,
      CASE WHEN EXISTS (SELECT 1 FROM dbo.McBoardRead x WHERE x.du_id = %1$L AND x.bt_id = t.bt_id) THEN 1 ELSE 0 END AS bt_read
    FROM dbo.McBoardThread t JOIN dbo.McRsBoard b ON b.b_id = t.b_id
      JOIN dbo.McResourceRightsOfUser(%1$L) r ON r.resourceId = t.b_id AND (r.accessFlag & 1) > 0) a
    WHERE %2$s', userId, cond);
BEGIN
  OPEN total FOR EXECUTE 'SELECT count(*)::integer FROM (' || q || ') c';
  RETURN NEXT total;
  OPEN pagerows FOR EXECUTE q || format(' ORDER BY bt_write_date DESC, bt_id DESC LIMIT %s OFFSET %s',
    pageSize, greatest(page - 1, 0) * pageSize);
  RETURN NEXT pagerows;
END $$;

CREATE FUNCTION dbo.McBoardAllRecentThreadSelectPage(userId uuid, days integer, page integer, pageSize integer)
RETURNS SETOF refcursor
LANGUAGE sql AS $$
  SELECT dbo.McBoardThreadPage(userId, format('bt_write_date >= localtimestamp - interval ''1 day'' * %s', days), page, pageSize);
$$;

CREATE FUNCTION dbo.McBoardAllUnreadThreadSelectPage(userId uuid, page integer, pageSize integer)
RETURNS SETOF refcursor
LANGUAGE sql AS $$
  SELECT dbo.McBoardThreadPage(userId, 'bt_read = 0', page, pageSize);
$$;

-- subQuery is Board.GetSearchQuery's T-SQL condition, made PostgreSQL's by dbo.McMailboxMsgCond
-- (mailbox.sql); CONTAINS is dbo.contains below. Boards flagged ExcludeFromGlobalSearch are left out.
CREATE FUNCTION dbo.McBoardAllSearchThreadSelectPage(userId uuid, page integer, pageSize integer, subQuery text)
RETURNS SETOF refcursor
LANGUAGE plpgsql AS $$
BEGIN
  RETURN QUERY SELECT dbo.McBoardThreadPage(userId, '(b_flag & 4) = 0 AND ' || dbo.McMailboxMsgCond(subQuery), page, pageSize);
END $$;

-- SQL Server's full-text CONTAINS(column, '"word*"') as McspUtil.GetKeyword4FullText words it:
-- the word found anywhere in the column, without case.
CREATE FUNCTION dbo.contains(col text, query text) RETURNS boolean
LANGUAGE sql IMMUTABLE AS $$
  SELECT strpos(lower(coalesce(col, '')), lower(replace(trim(both '"*' FROM query), '""', '"'))) > 0;
$$;

---- Board rows the jobs read (for the tests' data: the board administration is not in the SDK)

CREATE FUNCTION dbo.McRsBoardInsert2(ownerId uuid, folder text, name text, "desc" text, resType integer,
    boardType integer, boardFlag integer, "order" integer) RETURNS uuid
LANGUAGE sql AS $$
  INSERT INTO dbo.McRsBoard (b_id, b_owner_id, b_foldername, b_name, b_desc, b_resourceType, b_boardType, b_flag, b_order)
  VALUES (gen_random_uuid(), ownerId, folder, name, coalesce("desc", ''), resType, boardType, boardFlag, "order")
  RETURNING b_id;
$$;

CREATE FUNCTION dbo.McBoardThreadInsertQuestion(boardId uuid, writerId text, writerName text, flag integer,
    title text, content text, groupCode uuid, searchText text DEFAULT NULL) RETURNS integer
LANGUAGE plpgsql AS $$
DECLARE id integer;
BEGIN
  INSERT INTO dbo.McBoardThread (b_id, bt_thread, bt_writer_id, bt_writer_name, bt_flag, bt_title, bt_content, bt_searchtext, bt_groupcode)
    VALUES (boardId, 0, writerId, writerName, flag, title, content, coalesce(searchText, content), groupCode)
    RETURNING bt_id INTO id;
  UPDATE dbo.McBoardThread SET bt_thread = id WHERE bt_id = id;
  UPDATE dbo.McRsBoard SET b_articleNum = b_articleNum + 1 WHERE b_id = boardId;
  RETURN id;
END $$;

CREATE FUNCTION dbo.McBoardReadInsert(userId uuid, id integer) RETURNS void
LANGUAGE sql AS $$
  INSERT INTO dbo.McBoardRead (du_id, bt_id) VALUES (userId, id) ON CONFLICT DO NOTHING;
$$;

CREATE FUNCTION dbo.McBoardSubscribeInsert(boardId uuid, userId uuid, flag integer) RETURNS void
LANGUAGE sql AS $$
  INSERT INTO dbo.McBoardSubscribe (b_id, du_id, bs_flag) VALUES (boardId, userId, flag)
  ON CONFLICT (b_id, du_id) DO UPDATE SET bs_flag = EXCLUDED.bs_flag;
$$;

-- qId 0 makes the comment a question of its own (bc_qid = its id).
CREATE FUNCTION dbo.McBoardCommentExInsert(btId integer, writerId text, writerName text, comment text,
    qId integer, qWriterId text, qWriterName text) RETURNS integer
LANGUAGE plpgsql AS $$
DECLARE id integer := nextval(pg_get_serial_sequence('dbo.McBoardComment', 'bc_id'));
BEGIN
  INSERT INTO dbo.McBoardComment (bc_id, bt_id, bc_writer_id, bc_writer_name, bc_comment, bc_qid, bc_qwriter_id, bc_qwriter_name)
    VALUES (id, btId, writerId, writerName, comment, CASE WHEN qId = 0 THEN id ELSE qId END, qWriterId, qWriterName);
  UPDATE dbo.McBoardThread SET bt_commentcount = bt_commentcount + 1 WHERE bt_id = btId;
  RETURN id;
END $$;

CREATE FUNCTION dbo.McBoardFileInsert(btId integer, fileGroupId uuid, name text, size bigint) RETURNS uuid
LANGUAGE plpgsql AS $$
DECLARE id uuid := gen_random_uuid();
BEGIN
  INSERT INTO dbo.McBoardFile (bf_id, bt_id, fg_id, bf_type, bf_name, bf_size) VALUES (id, btId, fileGroupId, 1, name, size);
  UPDATE dbo.McBoardThread SET bt_filecount = bt_filecount + 1 WHERE bt_id = btId;
  UPDATE dbo.McRsBoard SET b_usedSize = b_usedSize + size WHERE b_id = (SELECT b_id FROM dbo.McBoardThread WHERE bt_id = btId);
  RETURN id;
END $$;

---- Board attachments, comment notices

CREATE FUNCTION dbo.McBoardFileSelectById(id uuid) RETURNS SETOF dbo.McBoardFile
LANGUAGE sql STABLE AS $$
  SELECT * FROM dbo.McBoardFile WHERE bf_id = id;
$$;


---- Fileboxes, the import folder

CREATE FUNCTION dbo.McRsFileboxSelectByUser(userId uuid)
RETURNS TABLE (resourceId uuid, fb_owner_id uuid, fb_name text, fb_desc text, fb_usedSize bigint, fb_fileNum integer,
    fb_maxSize bigint, accessFlag integer, fb_resourceType integer)
LANGUAGE sql STABLE AS $$
  SELECT f.fb_id, f.fb_owner_id, f.fb_name, coalesce(f.fb_desc, ''), f.fb_usedSize, f.fb_fileNum, f.fb_maxSize,
      r.accessFlag, f.fb_resourceType
  FROM dbo.McRsFilebox f JOIN dbo.McResourceRightsOfUser(userId) r ON r.resourceId = f.fb_id
  ORDER BY f.fb_name;
$$;

-- The same rows as McspEx.McRsFileboxSelectBySubscribe: fb_name/fb_myPwd are the subscriber's.
CREATE FUNCTION dbo.McRsFileboxSelectBySubscribe(userId uuid)
RETURNS TABLE (fb_id uuid, fb_owner_id uuid, fb_name text, fb_desc text, fb_usedSize bigint, fb_fileNum integer,
    fb_guestPwd text, fb_myPwd text, fb_guestAccess integer)
LANGUAGE sql STABLE AS $$
  SELECT b.fb_id, b.fb_owner_id, a.fb_name, coalesce(b.fb_desc, ''), b.fb_usedSize, b.fb_fileNum, b.fb_guestPwd,
      a.fb_guestPwd, b.fb_guestAccess
  FROM dbo.McFileboxGuestSubscribe a JOIN dbo.McRsFilebox b ON b.fb_id = a.fb_id
  WHERE a.du_id = userId ORDER BY a.fb_name;
$$;

CREATE FUNCTION dbo.McFileboxGuestSubscribeInsert(userId uuid, fileboxId uuid, fileboxName text, guestPwd text)
RETURNS void
LANGUAGE sql AS $$
  INSERT INTO dbo.McFileboxGuestSubscribe (du_id, fb_id, fb_name, fb_guestPwd) VALUES (userId, fileboxId, fileboxName, guestPwd)
  ON CONFLICT (du_id, fb_id) DO UPDATE SET fb_name = EXCLUDED.fb_name, fb_guestPwd = EXCLUDED.fb_guestPwd;
$$;

CREATE FUNCTION dbo.McFileboxGuestSubscribeDelete(userId uuid, fileboxId uuid) RETURNS void
LANGUAGE sql AS $$
  DELETE FROM dbo.McFileboxGuestSubscribe WHERE du_id = userId AND fb_id = fileboxId;
$$;

-- The user's filebox space and what the fileboxes he owns take of it.
CREATE FUNCTION dbo.McDomainUserGetFileboxUsage(id uuid)
RETURNS TABLE (du_permitFboxSize bigint, du_usedFboxSize bigint)
LANGUAGE sql STABLE AS $$
  SELECT u.du_permitFboxSize, coalesce((SELECT sum(fb_usedSize) FROM dbo.McRsFilebox WHERE fb_owner_id = u.du_id), 0)::bigint
  FROM dbo.McDomainUser u WHERE u.du_id = id;
$$;

CREATE FUNCTION dbo.McFileboxFolderSelectByFbId(fbId uuid) RETURNS SETOF dbo.McFileboxFolder
LANGUAGE sql STABLE AS $$
  SELECT * FROM dbo.McFileboxFolder WHERE fb_id = fbId;
$$;

CREATE FUNCTION dbo.McFileboxFolderInsert(fileboxId uuid, name text, parentId uuid) RETURNS uuid
LANGUAGE sql AS $$
  INSERT INTO dbo.McFileboxFolder (fd_id, fb_id, fd_parent, fd_name) VALUES (gen_random_uuid(), fileboxId, parentId, name)
  RETURNING fd_id;
$$;

-- Also counts the file into its filebox's usage.
CREATE FUNCTION dbo.McFileboxFileInsert(fileGroupId uuid, folderId uuid, name text, size bigint, creator text,
    description text) RETURNS uuid
LANGUAGE plpgsql AS $$
DECLARE id uuid := gen_random_uuid();
BEGIN
  INSERT INTO dbo.McFileboxFile (fl_id, fg_id, fd_id, fl_name, fl_size, fl_creator, fl_desc)
    VALUES (id, fileGroupId, folderId, name, size, creator, description);
  UPDATE dbo.McRsFilebox SET fb_usedSize = fb_usedSize + size, fb_fileNum = fb_fileNum + 1
    WHERE fb_id = (SELECT fb_id FROM dbo.McFileboxFolder WHERE fd_id = folderId);
  RETURN id;
END $$;

CREATE FUNCTION dbo.McMailboxImportInsert(mailAddr text, folderId uuid, folderName text, importFile uuid, flag integer)
RETURNS void
LANGUAGE sql AS $$
  INSERT INTO dbo.McMailboxImport (mi_mailAddr, md_id, md_name, fl_id, mi_flag) VALUES (mailAddr, folderId, folderName, importFile, flag);
$$;
