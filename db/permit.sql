-- Outgoing-mail approval (WebSDK.Mail.PermitSendEx, schema 757 and later): a domain's
-- configuration, its approvers (rules) and their senders, and the confirm list of held mails.
-- PermitSendEx reads and writes these tables with its own T-SQL text; the SMTP sender fills the
-- confirm list, so no procedure here makes its rows.

-- One row per domain; *_Apply are 0/1 and *_Format 0 (text) or 1 (HTML).
CREATE TABLE dbo.PsConfig (
  dm_id           uuid PRIMARY KEY,
  pc_apply        integer NOT NULL,
  pc_fltFlag      integer NOT NULL,   -- PermitSendEx.PsFilterFlag
  pc_fltConfigXml text,
  pc_rjtmApply    integer,
  pc_rjtmFromName text,
  pc_rjtmFromAddr text,
  pc_rjtmSubject  text,
  pc_rjtmBody     text,
  pc_rjtmFormat   integer,
  pc_cnfmApply    integer,
  pc_cnfmSubject  text,
  pc_cnfmBody     text,
  pc_cnfmFormat   integer,
  pc_waitmApply   integer,
  pc_waitmSubject text,
  pc_waitmBody    text,
  pc_waitmFormat  integer,
  pc_pemtmApply   integer,
  pc_pemtmSubject text,
  pc_pemtmBody    text,
  pc_pemtmFormat  integer
);

-- An approver: cr_id is the approver's du_id. The columns after cr_flag may be NULL (rules
-- made before schema 757); PermitSendEx reads them through ISNULL.
CREATE TABLE dbo.PsConfirmRule (
  cr_id              uuid PRIMARY KEY,
  cr_name            text,
  cr_flag            integer,   -- PermitSendEx.PsApproverFlag
  cr_modify          timestamp,
  cr_waitmin4apv     integer,
  cr_waitmin4dec     integer,
  cr_comment4apv     text,
  cr_comment4dec     text,
  cr_delegate_id     uuid,      -- du_id of the delegate
  cr_delegate_option integer,   -- 0 always, else from cr_delegate_begin to the end of cr_delegate_end's day
  cr_delegate_begin  timestamp,
  cr_delegate_end    timestamp,
  cr_notifyflag      integer    -- PermitSendEx.PsNotifyMailFlag
);

-- A sender whose mail waits for the approver cr_id.
CREATE TABLE dbo.PsConfirmRuleSender (
  cr_senderid          uuid PRIMARY KEY,
  cr_id                uuid NOT NULL,
  cr_sender_notifyflag integer   -- PermitSendEx.PsNotifyMailFlag
);

-- One held mail: cl_flag 0 waiting, 1 approved, 2 rejected, 4 cancelled; cl_fl_id is its .eml.
CREATE TABLE dbo.PsConfirmList (
  cl_id          uuid PRIMARY KEY,
  cl_rulerid     uuid NOT NULL,
  cl_senderid    uuid NOT NULL,
  cl_from        text,
  cl_to          text,
  cl_searchto    text,
  cl_subject     text,
  cl_date        timestamp NOT NULL,
  cl_flag        integer NOT NULL,
  cl_confirmdate timestamp,
  cl_count       integer,
  cl_approver    text,
  cl_comment     text,
  cl_fl_id       uuid
);

-- Its queued messages (McSmtpsMsgQueue.sq_msgid, one per recipient) and sent-item rows.
CREATE TABLE dbo.PsConfirmListMsg (
  cl_id    uuid NOT NULL,
  cm_msgid uuid NOT NULL,
  cm_to    text,
  mrr_id   uuid,
  PRIMARY KEY (cl_id, cm_msgid)
);

-- A sent item's delivery state; a rejected (8) or cancelled (10) approval sets it.
CREATE TABLE dbo.McMailboxRr (
  mrr_id         uuid PRIMARY KEY,
  mrr_sendstatus integer
);

-- The default notice sender is postmaster at this domain's name.
CREATE FUNCTION dbo.McDomainSelectById(id uuid) RETURNS SETOF dbo.McDomain
LANGUAGE sql AS $$
  SELECT * FROM dbo.McDomain WHERE dm_id = id;
$$;
