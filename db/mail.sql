-- Messages in users' folders, the Message-ID map, the SMTP sender's queues and web-push
-- notices (AuxLib.MailboxMsg).

CREATE TABLE dbo.McMailboxMsg (
  mm_id         uuid PRIMARY KEY,
  fg_id         uuid NOT NULL,
  md_id         uuid NOT NULL,
  mm_fromName   text,
  mm_fromAddr   text,
  mm_sentTo     text,
  mm_priority   integer NOT NULL,
  mm_attachNum  integer NOT NULL,
  mm_new        integer NOT NULL,
  mm_rsTime     timestamp NOT NULL,
  mm_size       integer NOT NULL,
  mm_srcMsgId   uuid,
  mm_subject    text,
  mm_msgFlag    integer NOT NULL,
  mm_action     integer NOT NULL,
  mm_actionTime timestamp,
  mm_actionDesc text,
  mm_searchText text,
  mm_searchTo   text,
  mm_searchCc   text,
  mm_etcConfig  text
);

-- grp_id groups a message with the one its In-Reply-To names.
CREATE TABLE dbo.McMessageId2Mid (
  du_id  uuid,
  msg_id text NOT NULL,
  mm_id  uuid NOT NULL,
  grp_id uuid
);

CREATE TABLE dbo.McSmtpsMsgQueue (
  ss_id       uuid NOT NULL,
  fg_id       uuid NOT NULL,
  sq_msgid    uuid PRIMARY KEY,
  sq_from     text,
  sq_to       text,
  sq_master   text,
  sq_schedule timestamp,
  sq_flag     integer NOT NULL
);

CREATE TABLE dbo.McSmtpsMsgReserve (
  ss_id       uuid NOT NULL,
  fg_id       uuid NOT NULL,
  rr_groupId  uuid,
  sr_msgid    uuid PRIMARY KEY,
  sr_from     text,
  sr_to       text,
  sr_master   text,
  sr_schedule timestamp,
  sr_flag     integer NOT NULL
);

CREATE TABLE dbo.WpuMailNotifyList (
  du_id      uuid NOT NULL,
  mm_id      uuid NOT NULL,
  wm_rsTime  timestamp,
  wm_from    text,
  wm_subject text
);

CREATE FUNCTION dbo.McMailboxMsgInsert(fileGroupId uuid, msgId uuid, folderId uuid, fromName text,
    fromAddr text, sentTo text, priority integer, attachNum integer, newMsg integer, rsTime timestamp,
    size integer, srcMsgId uuid, subject text, msgFlag integer, action integer, actionTime timestamp,
    actionDesc text, searchText text, searchTo text, searchCc text, etcConfig text) RETURNS void
LANGUAGE sql AS $$
  INSERT INTO dbo.McMailboxMsg VALUES (msgId, fileGroupId, folderId, fromName, fromAddr, sentTo,
    priority, attachNum, newMsg, rsTime, size, srcMsgId, subject, msgFlag, action, actionTime,
    actionDesc, searchText, searchTo, searchCc, etcConfig);
$$;

CREATE FUNCTION dbo.McMailboxMsgUpdate(msgId uuid, fromName text, fromAddr text, sentTo text,
    priority integer, attachNum integer, newMsg integer, rsTime timestamp, size integer, subject text,
    msgFlag integer, action integer, actionTime timestamp, actionDesc text, searchText text,
    searchTo text, searchCc text, etcConfig text, OUT rowAffected integer)
LANGUAGE plpgsql AS $$
BEGIN
  UPDATE dbo.McMailboxMsg SET mm_fromName = fromName, mm_fromAddr = fromAddr, mm_sentTo = sentTo,
    mm_priority = priority, mm_attachNum = attachNum, mm_new = newMsg, mm_rsTime = rsTime,
    mm_size = size, mm_subject = subject, mm_msgFlag = msgFlag, mm_action = action,
    mm_actionTime = actionTime, mm_actionDesc = actionDesc, mm_searchText = searchText,
    mm_searchTo = searchTo, mm_searchCc = searchCc, mm_etcConfig = etcConfig
  WHERE mm_id = msgId;
  GET DIAGNOSTICS rowAffected = ROW_COUNT;
END $$;

CREATE FUNCTION dbo.McMailboxMsgGetFileGroup(id uuid, OUT fgId uuid, OUT action integer, OUT actionTime timestamp)
LANGUAGE sql AS $$
  SELECT fg_id, mm_action, mm_actionTime FROM dbo.McMailboxMsg WHERE mm_id = id;
$$;

CREATE FUNCTION dbo.McMessageId2MidInsert(msgId text, mmId uuid) RETURNS void
LANGUAGE sql AS $$
  INSERT INTO dbo.McMessageId2Mid (msg_id, mm_id, grp_id) VALUES (msgId, mmId, mmId);
$$;

CREATE FUNCTION dbo.McMessageId2MidInsert2(duId uuid, msgId text, mmId uuid, inReplyTo text) RETURNS void
LANGUAGE sql AS $$
  INSERT INTO dbo.McMessageId2Mid (du_id, msg_id, mm_id, grp_id)
  VALUES (duId, msgId, mmId, coalesce(
    (SELECT grp_id FROM dbo.McMessageId2Mid WHERE du_id = duId AND msg_id = inReplyTo LIMIT 1), mmId));
$$;

CREATE FUNCTION dbo.McSmtpsMsgQueueInsert(senderId uuid, fileGroupId uuid, msgId uuid, fromAddr text,
    toAddr text, master text, schedule timestamp, flag integer) RETURNS void
LANGUAGE sql AS $$
  INSERT INTO dbo.McSmtpsMsgQueue VALUES (senderId, fileGroupId, msgId, fromAddr, toAddr, master, schedule, flag);
$$;

CREATE FUNCTION dbo.McSmtpsMsgReserveInsert(senderId uuid, fileGroupId uuid, rrGroupId uuid, msgId uuid,
    fromAddr text, toAddr text, master text, schedule timestamp, flag integer) RETURNS void
LANGUAGE sql AS $$
  INSERT INTO dbo.McSmtpsMsgReserve VALUES (senderId, fileGroupId, rrGroupId, msgId, fromAddr, toAddr, master, schedule, flag);
$$;

CREATE FUNCTION dbo.WpuMailNotifyListInsert(duId uuid, msgId uuid, rsTime timestamp, "from" text, subject text) RETURNS void
LANGUAGE sql AS $$
  INSERT INTO dbo.WpuMailNotifyList VALUES (duId, msgId, rsTime, "from", subject);
$$;

-- The root folder of the owner's mailbox of that name (mcInbox, mcSent, ...).
CREATE FUNCTION dbo.McMailboxFolderSelectRoot(ownerId uuid, mboxName text) RETURNS SETOF dbo.McMailboxFolder
LANGUAGE sql AS $$
  SELECT f.* FROM dbo.McMailboxFolder f JOIN dbo.McRsMailbox b ON b.mb_id = f.mb_id
  WHERE b.mb_owner_id = ownerId AND b.mb_name = mboxName
    AND f.md_parent = '00000000-0000-0000-0000-000000000000';
$$;
