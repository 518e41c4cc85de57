-- Approval workflow (WebSDK.Approval): documents, their people (the drafter at step 0, the
-- approvers of steps 1..n, referees), files, document codes, recently used approval lines, personal
-- folders, templates, signature images and the web-push notices. McOrganization* (the
-- organisation chart) is not here. ApvDocument.apd_status is ApprovalDocument.ApdStatus (0 edit,
-- 1 wait, 2 applied, 3 rejected, 4 cancelled, 5 suspended), ApvPerson.app_status
-- ApprovalPerson.AppStatus (1 wait, 2 applied, 3 rejected, 6 suspended), app_rights
-- ApprovalPerson.AppRights (1 draft, 2 decision, 3 collaboration, 4 refer, 5 circulation).

---- Tables

CREATE TABLE dbo.ApvDocument (
  apd_id            uuid PRIMARY KEY,
  dm_id             uuid NOT NULL,
  apd_subject       text NOT NULL,
  apd_content       text NOT NULL DEFAULT '',
  apd_searchText    text NOT NULL DEFAULT '',
  apd_createdate    timestamp,
  apd_apvdate       timestamp,
  apd_status        integer NOT NULL,
  apd_completestep  integer NOT NULL DEFAULT 0,   -- the last step whose approvers all applied
  apd_keepdays      integer NOT NULL,
  apd_code          text NOT NULL,
  apd_securitylevel integer NOT NULL,
  apd_personxml     text NOT NULL,
  apd_referee       text,
  apd_userId        text NOT NULL,   -- the drafter's account and name
  apd_username      text NOT NULL
);

-- app_seq keeps the order the people were added in, within a step; app_parent is the personal
-- folder (ApvUserFolder) the person filed the document in, NULL: none.
CREATE TABLE dbo.ApvPerson (
  app_id           uuid PRIMARY KEY,
  apd_id           uuid NOT NULL,
  app_seq          bigint GENERATED ALWAYS AS IDENTITY,
  app_userId       text NOT NULL,
  app_name         text NOT NULL,
  app_status       integer NOT NULL,
  app_opendate     timestamp,
  app_readdate     timestamp,
  app_decisiondate timestamp,
  app_step         integer NOT NULL,
  app_rights       integer NOT NULL,
  app_reject       text NOT NULL DEFAULT '',   -- the person's comment
  app_department   text,
  app_parent       uuid
);

-- apf_type is Attachment.AttachType (1 attachment, 2 inline image); the file is
-- FileGroup.GetDataFilePath(fg_id, apf_id).
CREATE TABLE dbo.ApvFile (
  apf_id    uuid PRIMARY KEY,
  apd_id    uuid NOT NULL,
  fg_id     uuid NOT NULL,
  apf_name  text NOT NULL,
  apf_size  bigint NOT NULL,
  apf_type  integer NOT NULL,
  apf_owner text
);

-- The last number given out per year and code (ApprovalDocument.Code).
CREATE TABLE dbo.ApvDocumentCode (
  adc_year   integer NOT NULL,
  adc_code   text NOT NULL,
  adc_number integer NOT NULL,
  PRIMARY KEY (adc_year, adc_code)
);

CREATE TABLE dbo.ApvAutoCmplPersonStep (
  apa_id         uuid PRIMARY KEY,
  du_id          uuid NOT NULL,
  apa_name       text NOT NULL,
  apa_personxml  text NOT NULL,
  apa_createtime timestamp NOT NULL
);

-- A personal folder under one of the fixed box ids (auf_parent) or under another folder.
CREATE TABLE dbo.ApvUserFolder (
  auf_id     uuid PRIMARY KEY,
  du_id      uuid NOT NULL,
  auf_name   text NOT NULL,
  auf_parent uuid NOT NULL
);

CREATE TABLE dbo.ApvTemplate (
  apt_id           uuid PRIMARY KEY,
  dm_id            uuid NOT NULL,
  apt_name         text NOT NULL,
  apt_content      text NOT NULL,
  apt_remark       text NOT NULL,
  apt_code         text NOT NULL,
  apt_keepdays     integer NOT NULL,
  apt_referee      text,
  apt_category     text,
  apt_apvline      text,
  apt_apvline_flag integer,
  apt_flag         integer   -- bit 0x1: not a public template
);

-- One signature image per user, written in chunks by ApprovalSignature's UPDATETEXT.
CREATE TABLE dbo.ApvSignature (
  du_id      uuid PRIMARY KEY,
  aps_image  bytea NOT NULL,
  aps_update timestamp NOT NULL
);

-- Web-push: the subscriptions of a user's browsers (ud_service bits: 0x10 new articles, 0x20
-- replies, 0x40 comments, 0x100 approvals) and the approval notices waiting for the push sender.
CREATE TABLE dbo.WpuUserSubscription (
  du_id           uuid NOT NULL,
  ud_scope        text,
  ud_subscription text,
  ud_endpoint     text,
  ud_service      integer NOT NULL DEFAULT 0
);

CREATE TABLE dbo.WpuApvNotifyList (
  du_id      uuid NOT NULL,
  apd_id     uuid NOT NULL,
  an_drafter text,
  an_subject text,
  an_comment text,
  an_acttype integer NOT NULL,   -- 1 request, 2 completed, 3 rejected, 4 held
  an_actdate timestamp NOT NULL,
  an_apvtype text                -- the box id the notice points to
);

---- Documents

CREATE FUNCTION dbo.ApvDocumentInsert(domainId uuid, subject text, content text, searchText text,
    createDate timestamp, status integer, keepDays integer, code text, securityLevel integer,
    personXml text, referee text, userId text, userName text) RETURNS uuid
LANGUAGE sql AS $$
  INSERT INTO dbo.ApvDocument (apd_id, dm_id, apd_subject, apd_content, apd_searchText, apd_createdate,
      apd_status, apd_keepdays, apd_code, apd_securitylevel, apd_personxml, apd_referee, apd_userId, apd_username)
  VALUES (gen_random_uuid(), domainId, subject, coalesce(content, ''), coalesce(searchText, ''), createDate,
      status, keepDays, code, securityLevel, coalesce(personXml, ''), referee, userId, userName)
  RETURNING apd_id;
$$;

CREATE FUNCTION dbo.ApvDocumentUpdate(id uuid, subject text, content text, searchText text, status integer,
    keepDays integer, code text, securityLevel integer, personXml text, referee text) RETURNS void
LANGUAGE sql AS $$
  UPDATE dbo.ApvDocument SET apd_subject = subject, apd_content = coalesce(content, ''),
      apd_searchText = coalesce(searchText, ''), apd_status = status, apd_keepdays = keepDays, apd_code = code,
      apd_securitylevel = securityLevel, apd_personxml = coalesce(personXml, ''), apd_referee = referee
  WHERE apd_id = id;
$$;

CREATE FUNCTION dbo.ApvDocumentSelectById(id uuid) RETURNS SETOF dbo.ApvDocument
LANGUAGE sql STABLE AS $$
  SELECT * FROM dbo.ApvDocument WHERE apd_id = id;
$$;

-- The next number of the year and code, four digits ("0001", "0002", ...).
CREATE FUNCTION dbo.ApvDocumentCodeGetLastNumber("year" integer, code text, OUT lastNumber text)
LANGUAGE sql AS $$
  INSERT INTO dbo.ApvDocumentCode AS c VALUES ("year", code, 1)
  ON CONFLICT (adc_year, adc_code) DO UPDATE SET adc_number = c.adc_number + 1
  RETURNING lpad(adc_number::text, 4, '0');
$$;

-- The document with its people and files. A document under approval (waiting or suspended) is
-- only taken by ApvDocumentDeleteForce.
CREATE FUNCTION dbo.ApvDocumentDeleteForce(id uuid) RETURNS void
LANGUAGE sql AS $$
  DELETE FROM dbo.ApvPerson WHERE apd_id = id;
  DELETE FROM dbo.ApvFile WHERE apd_id = id;
  DELETE FROM dbo.ApvDocument WHERE apd_id = id;
$$;

CREATE FUNCTION dbo.ApvDocumentDelete(id uuid) RETURNS void
LANGUAGE plpgsql AS $$
BEGIN
  IF EXISTS (SELECT 1 FROM dbo.ApvDocument WHERE apd_id = id AND apd_status NOT IN (1, 5)) THEN
    PERFORM dbo.ApvDocumentDeleteForce(id);
  END IF;
END $$;

-- Back to the start with the status given (0 edit, 1 wait): no step done, every approver waiting.
CREATE FUNCTION dbo.ApvDocumentReset(id uuid, status integer) RETURNS void
LANGUAGE sql AS $$
  UPDATE dbo.ApvDocument SET apd_status = status, apd_completestep = 0, apd_apvdate = NULL WHERE apd_id = id;
  UPDATE dbo.ApvPerson SET app_status = 1, app_opendate = NULL, app_readdate = NULL, app_decisiondate = NULL,
      app_reject = '' WHERE apd_id = id AND app_step > 0;
$$;

-- The rows of one user's documents of a domain, one per place the user has on a document, with the
-- columns the boxes' conditions (ApprovalDocuments.GetSubQueryByDocumentType) name.
CREATE FUNCTION dbo.ApvDocumentOfUser(domainId uuid, userId text)
RETURNS TABLE (apd_id uuid, app_id uuid, dm_id uuid, apd_subject text, apd_code text, apd_createdate timestamp,
    apd_apvdate timestamp, apd_status integer, apd_completestep integer, apd_filecount integer, apd_keepdays integer,
    apd_securitylevel integer, apd_username text, apd_searchText text, app_step integer, app_rights integer,
    app_status integer, app_readdate timestamp, app_parent uuid)
LANGUAGE sql STABLE AS $$
  SELECT d.apd_id, p.app_id, d.dm_id, d.apd_subject, d.apd_code, d.apd_createdate, d.apd_apvdate, d.apd_status,
    d.apd_completestep, (SELECT count(*)::integer FROM dbo.ApvFile f WHERE f.apd_id = d.apd_id AND f.apf_type = 1),
    d.apd_keepdays, d.apd_securitylevel, d.apd_username, d.apd_searchText, p.app_step, p.app_rights, p.app_status,
    p.app_readdate, p.app_parent
  FROM dbo.ApvDocument d JOIN dbo.ApvPerson p ON p.apd_id = d.apd_id
  WHERE d.dm_id = domainId AND lower(p.app_userId) = lower(userId);
$$;

-- ApprovalDocuments counts these rows per box itself.
CREATE FUNCTION dbo.ApvDocumentGetPersonCount(domainId uuid, userId text) RETURNS refcursor
LANGUAGE plpgsql AS $$
DECLARE c refcursor;
BEGIN
  OPEN c FOR SELECT * FROM dbo.ApvDocumentOfUser(domainId, userId);
  RETURN c;
END $$;

-- One page (from 1) of the user's rows that meet subQuery, newest first: a cursor with the count of
-- all of them, then one with the page. subQuery's LIKE is taken without case, as SQL Server's
-- collation does (dbo.McMailboxMsgCond, mailbox.sql).
CREATE FUNCTION dbo.ApvDocumentSelectPage(domainId uuid, userId text, page integer, pageSize integer, subQuery text)
RETURNS SETOF refcursor
LANGUAGE plpgsql AS $$
DECLARE
  total refcursor;
  pagerows refcursor;
  q text := format('SELECT * FROM dbo.ApvDocumentOfUser(%L, %L) a WHERE %s', domainId, userId,
    coalesce(dbo.McMailboxMsgCond(nullif(subQuery, '')), 'true'));
BEGIN
  OPEN total FOR EXECUTE 'SELECT count(*)::integer FROM (' || q || ') c';
  RETURN NEXT total;
  OPEN pagerows FOR EXECUTE q || format(' ORDER BY apd_createdate DESC, apd_id LIMIT %s OFFSET %s',
    pageSize, greatest(page - 1, 0) * pageSize);
  RETURN NEXT pagerows;
END $$;

---- People of a document

-- The drafter (step 0) has applied by writing the document; every other person starts waiting.
CREATE FUNCTION dbo.ApvPersonInsert(apdId uuid, userId text, name text, decisionDate timestamp, step integer,
    rights integer, department text, reject text) RETURNS uuid
LANGUAGE sql AS $$
  INSERT INTO dbo.ApvPerson (app_id, apd_id, app_userId, app_name, app_status, app_decisiondate, app_step,
      app_rights, app_department, app_reject)
  VALUES (gen_random_uuid(), apdId, userId, name, CASE WHEN step = 0 THEN 2 ELSE 1 END, decisionDate, step,
      rights, department, coalesce(reject, ''))
  RETURNING app_id;
$$;

CREATE FUNCTION dbo.ApvPersonSelectById(id uuid) RETURNS SETOF dbo.ApvPerson
LANGUAGE sql STABLE AS $$
  SELECT * FROM dbo.ApvPerson WHERE app_id = id;
$$;

-- In step order, the drafter first.
CREATE FUNCTION dbo.ApvPersonSelectByApdId(apdId uuid) RETURNS SETOF dbo.ApvPerson
LANGUAGE sql STABLE AS $$
  SELECT * FROM dbo.ApvPerson WHERE apd_id = apdId ORDER BY app_step, app_seq;
$$;

CREATE FUNCTION dbo.ApvPersonDelete(id uuid) RETURNS void
LANGUAGE sql AS $$
  DELETE FROM dbo.ApvPerson WHERE app_id = id;
$$;

CREATE FUNCTION dbo.ApvPersonDeleteAllByApdId(id uuid) RETURNS void
LANGUAGE sql AS $$
  DELETE FROM dbo.ApvPerson WHERE apd_id = id;
$$;

-- Waiting again, with no dates and no comment.
CREATE FUNCTION dbo.ApvPersonReset(id uuid) RETURNS void
LANGUAGE sql AS $$
  UPDATE dbo.ApvPerson SET app_status = 1, app_opendate = NULL, app_readdate = NULL, app_decisiondate = NULL,
      app_reject = '' WHERE app_id = id;
$$;

CREATE FUNCTION dbo.ApvPersonOpenDateUpdate(id uuid, openDate timestamp) RETURNS void
LANGUAGE sql AS $$
  UPDATE dbo.ApvPerson SET app_opendate = openDate WHERE app_id = id;
$$;

CREATE FUNCTION dbo.ApvPersonReadDateUpdate(id uuid, readDate timestamp) RETURNS void
LANGUAGE sql AS $$
  UPDATE dbo.ApvPerson SET app_readdate = readDate WHERE app_id = id;
$$;

CREATE FUNCTION dbo.ApvPersonParentUpdate(id uuid, parentId uuid) RETURNS void
LANGUAGE sql AS $$
  UPDATE dbo.ApvPerson SET app_parent = parentId WHERE app_id = id;
$$;

-- A decision of an approver. maxStep: the last step with deciding (2) or collaborating (3)
-- people; referees and circulation readers hold no step up. Applying (2) completes the step once
-- all its deciding and collaborating people have applied, and the document with the last step;
-- rejecting (3) rejects the document, holding (6) suspends it. completeStep: the document's
-- completed step after the decision.
CREATE FUNCTION dbo.ApvPersonStatusUpdate(id uuid, status integer, reject text, decisionDate timestamp,
    OUT completeStep integer, OUT maxStep integer)
LANGUAGE plpgsql AS $$
DECLARE
  doc uuid;
  step integer;
  done boolean;
BEGIN
  UPDATE dbo.ApvPerson SET app_status = status, app_reject = coalesce(reject, ''), app_decisiondate = decisionDate
  WHERE app_id = id RETURNING apd_id, app_step INTO doc, step;
  SELECT coalesce(max(app_step), 0) INTO maxStep FROM dbo.ApvPerson WHERE apd_id = doc AND app_rights IN (2, 3);
  IF status = 2 THEN
    done := NOT EXISTS (SELECT 1 FROM dbo.ApvPerson WHERE apd_id = doc AND app_step = step AND app_rights IN (2, 3)
      AND app_status <> 2);
    UPDATE dbo.ApvDocument SET apd_completestep = CASE WHEN done THEN step ELSE apd_completestep END,
        apd_status = CASE WHEN done AND step >= maxStep THEN 2 ELSE 1 END,
        apd_apvdate = CASE WHEN done AND step >= maxStep THEN decisionDate ELSE apd_apvdate END
    WHERE apd_id = doc;
  ELSIF status = 3 THEN
    UPDATE dbo.ApvDocument SET apd_status = 3, apd_apvdate = decisionDate WHERE apd_id = doc;
  ELSIF status = 6 THEN
    UPDATE dbo.ApvDocument SET apd_status = 5 WHERE apd_id = doc;
  END IF;
  SELECT apd_completestep INTO completeStep FROM dbo.ApvDocument WHERE apd_id = doc;
END $$;

-- The decision of a referee or circulation reader: the person's own row only, the document's
-- steps stay as they are.
CREATE FUNCTION dbo.ApvPersonStatusUpdate2(id uuid, status integer, reject text, decisionDate timestamp,
    OUT completeStep integer, OUT maxStep integer)
LANGUAGE plpgsql AS $$
DECLARE doc uuid;
BEGIN
  UPDATE dbo.ApvPerson SET app_status = status, app_reject = coalesce(reject, ''), app_decisiondate = decisionDate
  WHERE app_id = id RETURNING apd_id INTO doc;
  SELECT coalesce(max(app_step), 0) INTO maxStep FROM dbo.ApvPerson WHERE apd_id = doc AND app_rights IN (2, 3);
  SELECT apd_completestep INTO completeStep FROM dbo.ApvDocument WHERE apd_id = doc;
END $$;

---- Files

CREATE FUNCTION dbo.ApvFileInsert(apdId uuid, fileGroupId uuid, name text, size bigint, owner text) RETURNS uuid
LANGUAGE sql AS $$
  INSERT INTO dbo.ApvFile VALUES (gen_random_uuid(), apdId, fileGroupId, name, size, 1, owner) RETURNING apf_id;
$$;

-- An inline image keeps the id the document's content names it by.
CREATE FUNCTION dbo.ApvFileInsertInline(apdId uuid, fileGroupId uuid, fileId uuid, name text, size bigint)
RETURNS void
LANGUAGE sql AS $$
  INSERT INTO dbo.ApvFile VALUES (fileId, apdId, fileGroupId, name, size, 2, NULL);
$$;

CREATE FUNCTION dbo.ApvFileSelectById(id uuid) RETURNS SETOF dbo.ApvFile
LANGUAGE sql STABLE AS $$
  SELECT * FROM dbo.ApvFile WHERE apf_id = id;
$$;

CREATE FUNCTION dbo.ApvFileSelectByApdId(apdId uuid) RETURNS SETOF dbo.ApvFile
LANGUAGE sql STABLE AS $$
  SELECT * FROM dbo.ApvFile WHERE apd_id = apdId ORDER BY apf_type, apf_name;
$$;

CREATE FUNCTION dbo.ApvFileDelete(id uuid) RETURNS void
LANGUAGE sql AS $$
  DELETE FROM dbo.ApvFile WHERE apf_id = id;
$$;

---- Recently used approval lines: a line used again replaces its older use.

CREATE FUNCTION dbo.ApvAutoCmplPersonStepInsert2(userId uuid, personXml text, name text, createTime timestamp)
RETURNS uuid
LANGUAGE sql AS $$
  DELETE FROM dbo.ApvAutoCmplPersonStep WHERE du_id = userId AND apa_personxml = personXml;
  INSERT INTO dbo.ApvAutoCmplPersonStep VALUES (gen_random_uuid(), userId, name, personXml, createTime)
  RETURNING apa_id;
$$;

-- Newest first.
CREATE FUNCTION dbo.ApvAutoCmplPersonStepSelectByUserId(userId uuid) RETURNS SETOF dbo.ApvAutoCmplPersonStep
LANGUAGE sql STABLE AS $$
  SELECT * FROM dbo.ApvAutoCmplPersonStep WHERE du_id = userId ORDER BY apa_createtime DESC;
$$;

CREATE FUNCTION dbo.ApvAutoCmplPersonStepSelectById(id uuid) RETURNS SETOF dbo.ApvAutoCmplPersonStep
LANGUAGE sql STABLE AS $$
  SELECT * FROM dbo.ApvAutoCmplPersonStep WHERE apa_id = id;
$$;

---- Personal folders

CREATE FUNCTION dbo.ApvUserFolderInsert(domainUserId uuid, name text, parentId uuid) RETURNS uuid
LANGUAGE sql AS $$
  INSERT INTO dbo.ApvUserFolder VALUES (gen_random_uuid(), domainUserId, name, parentId) RETURNING auf_id;
$$;

-- NULL keeps the name or the parent.
CREATE FUNCTION dbo.ApvUserFolderUpdate(id uuid, name text, parentId uuid) RETURNS void
LANGUAGE sql AS $$
  UPDATE dbo.ApvUserFolder SET auf_name = coalesce(name, auf_name), auf_parent = coalesce(parentId, auf_parent)
  WHERE auf_id = id;
$$;

-- The folder with the folders under it; their documents go back to their boxes.
CREATE FUNCTION dbo.ApvUserFolderDelete(id uuid) RETURNS void
LANGUAGE plpgsql AS $$
DECLARE ids uuid[];
BEGIN
  WITH RECURSIVE t AS (SELECT id AS auf_id UNION SELECT f.auf_id FROM dbo.ApvUserFolder f JOIN t ON f.auf_parent = t.auf_id)
  SELECT array_agg(t.auf_id) INTO ids FROM t;
  UPDATE dbo.ApvPerson SET app_parent = NULL WHERE app_parent = ANY (ids);
  DELETE FROM dbo.ApvUserFolder WHERE auf_id = ANY (ids);
END $$;

CREATE FUNCTION dbo.ApvUserFolderSelectByUserId(domainUserId uuid) RETURNS SETOF dbo.ApvUserFolder
LANGUAGE sql STABLE AS $$
  SELECT * FROM dbo.ApvUserFolder WHERE du_id = domainUserId ORDER BY auf_name;
$$;

---- Templates

CREATE FUNCTION dbo.ApvTemplateInsert(domainId uuid, name text, content text, remark text, code text,
    keepDays integer, referee text, category text, apvLine text, apvLineFlag integer, apvFlag integer) RETURNS void
LANGUAGE sql AS $$
  INSERT INTO dbo.ApvTemplate VALUES (gen_random_uuid(), domainId, name, coalesce(content, ''), coalesce(remark, ''),
    code, keepDays, referee, category, apvLine, apvLineFlag, apvFlag);
$$;

CREATE FUNCTION dbo.ApvTemplateUpdate(id uuid, name text, content text, remark text, code text, keepDays integer,
    referee text, category text, apvLine text, apvLineFlag integer, apvFlag integer) RETURNS void
LANGUAGE sql AS $$
  UPDATE dbo.ApvTemplate SET apt_name = name, apt_content = coalesce(content, ''), apt_remark = coalesce(remark, ''),
      apt_code = code, apt_keepdays = keepDays, apt_referee = referee, apt_category = category, apt_apvline = apvLine,
      apt_apvline_flag = apvLineFlag, apt_flag = apvFlag
  WHERE apt_id = id;
$$;

CREATE FUNCTION dbo.ApvTemplateDelete(id uuid) RETURNS void
LANGUAGE sql AS $$
  DELETE FROM dbo.ApvTemplate WHERE apt_id = id;
$$;

CREATE FUNCTION dbo.ApvTemplateSelectById(id uuid) RETURNS SETOF dbo.ApvTemplate
LANGUAGE sql STABLE AS $$
  SELECT * FROM dbo.ApvTemplate WHERE apt_id = id;
$$;

CREATE FUNCTION dbo.ApvTemplateSelectAll(domainId uuid) RETURNS SETOF dbo.ApvTemplate
LANGUAGE sql STABLE AS $$
  SELECT * FROM dbo.ApvTemplate WHERE dm_id = domainId ORDER BY apt_name;
$$;

---- Signature images

-- Makes the user's row, or empties its image, for the UPDATETEXT chunks that follow; pointer is
-- the row's 16-byte text pointer: the bytes of its du_id.
CREATE FUNCTION dbo.ApvSignatureUpdate(id uuid, INOUT pointer bytea)
LANGUAGE sql AS $$
  INSERT INTO dbo.ApvSignature VALUES (id, '', localtimestamp)
  ON CONFLICT (du_id) DO UPDATE SET aps_image = '', aps_update = localtimestamp
  RETURNING uuid_send(du_id);
$$;

CREATE FUNCTION dbo.ApvSignatureDelete(id uuid) RETURNS void
LANGUAGE sql AS $$
  DELETE FROM dbo.ApvSignature WHERE du_id = id;
$$;

---- Users

-- The user's row; none when the user is gone (ApvLineManager.IsValid, error 2).
CREATE FUNCTION dbo.McDomainUserSelectById2(id uuid) RETURNS SETOF dbo.McDomainUser
LANGUAGE sql STABLE AS $$
  SELECT * FROM dbo.McDomainUser WHERE du_id = id;
$$;
