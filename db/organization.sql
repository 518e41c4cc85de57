-- Contacts and the organisation chart (WebSDK.Contact): address books, folders, contacts and
-- contact groups, favourites, name cards; organisations, their titles, parts and members, and
-- the parts' access groups. Loaded after ldap.sql, whose McAddressBookFolder and
-- McAddressBookContact it extends, and after board.sql (McResourceRightsOfUser) and mailbox.sql
-- (McMailboxMsgCond, which makes the T-SQL search conditions of the searches PostgreSQL's).

---- Tables and columns

-- A contact's picture, written in chunks by UPDATETEXT through the text pointer that
-- McAddressBookContactUpdate hands out (the 16 bytes of ct_id; the stand-in's updatetext):
-- '' is no picture. imglen is the DATALENGTH(ct_picture) the contact lists give.
ALTER TABLE dbo.McAddressBookContact
  ADD COLUMN ct_picture bytea NOT NULL DEFAULT '',
  ADD COLUMN imglen integer GENERATED ALWAYS AS (length(ct_picture)) STORED;

-- The members (ct_id) of a contact group (cg_id, a contact of ct_type 2).
CREATE TABLE dbo.McAddressBookContactGroup (
  cg_id uuid NOT NULL,
  ct_id uuid NOT NULL,
  PRIMARY KEY (cg_id, ct_id)
);

CREATE TABLE dbo.McAddressBookFavorite (
  du_id uuid NOT NULL,
  ct_id uuid NOT NULL,
  PRIMARY KEY (du_id, ct_id)
);

-- A domain's name-card layout (XML) and background image; the cards users keep.
CREATE TABLE dbo.McDomainNameCard (
  dm_id      uuid PRIMARY KEY,
  nc_xml     text NOT NULL,
  nc_bgimage bytea NOT NULL DEFAULT ''
);

CREATE TABLE dbo.McUserNameCard (
  un_id        uuid PRIMARY KEY,
  du_id        uuid NOT NULL,
  un_name      text NOT NULL,
  un_vcf       text NOT NULL,
  un_cardimage bytea NOT NULL DEFAULT ''
);

-- An organisation chart belongs to a domain (or_owner_id = dm_id).
CREATE TABLE dbo.McRsOrganization (
  or_id       uuid PRIMARY KEY,
  or_owner_id uuid NOT NULL,
  or_name     text NOT NULL,
  or_desc     text NOT NULL DEFAULT ''
);

CREATE TABLE dbo.McOrgzTitle (
  ort_id        uuid PRIMARY KEY,
  or_id         uuid,
  ort_name      text NOT NULL,
  ort_vieworder integer NOT NULL DEFAULT 0
);

-- orz_type is Mcsp.OrgzNodeType: 1 part, 2 member (orz_member_id = du_id), 3 external
-- (orz_extmailaddr). A top part has orz_parent = the empty GUID. A part is also an access group
-- (ag_id = orz_id, ag_type 22 CreatedByOrgz).
CREATE TABLE dbo.McOrganization (
  orz_id          uuid PRIMARY KEY,
  or_id           uuid,
  orz_parent      uuid NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000',
  orz_name        text NOT NULL,
  orz_type        integer NOT NULL,
  orz_member_id   uuid,
  ort_id          uuid,
  orz_vieworder   integer NOT NULL DEFAULT 0,
  orz_extmailaddr text,
  orz_referer     text
);

-- A new address book gets its root folder (bf_parent = the empty GUID), named like the book:
-- McRsAddressBookInsert (procedures.sql) makes none, and every folder call starts from it.
CREATE FUNCTION dbo.McRsAddressBookRootFolder() RETURNS trigger
LANGUAGE plpgsql AS $$
BEGIN
  INSERT INTO dbo.McAddressBookFolder (bf_id, ab_id, bf_parent, bf_name)
    VALUES (gen_random_uuid(), NEW.ab_id, '00000000-0000-0000-0000-000000000000', NEW.ab_name);
  RETURN NULL;
END $$;

CREATE TRIGGER McRsAddressBookRootFolder AFTER INSERT ON dbo.McRsAddressBook
  FOR EACH ROW EXECUTE FUNCTION dbo.McRsAddressBookRootFolder();

---- Address books and folders

-- The address books the user has rights on (his own and shared ones), with his rights.
CREATE FUNCTION dbo.McRsAddressBookSelectByUser(userId uuid)
RETURNS TABLE (resourceId uuid, ab_name text, ab_desc text, ab_owner_id uuid, ab_resourceType integer, accessFlag integer)
LANGUAGE sql STABLE AS $$
  SELECT a.ab_id, a.ab_name, a.ab_desc, a.ab_owner_id, a.ab_resourceType, r.accessFlag
  FROM dbo.McRsAddressBook a JOIN dbo.McResourceRightsOfUser(userId) r ON r.resourceId = a.ab_id
  ORDER BY a.ab_resourceType, a.ab_name;
$$;

CREATE FUNCTION dbo.McRsAddressBookSelectById(id uuid) RETURNS SETOF dbo.McRsAddressBook
LANGUAGE sql STABLE AS $$
  SELECT * FROM dbo.McRsAddressBook WHERE ab_id = id;
$$;

CREATE FUNCTION dbo.McAddressBookFolderSelectById(id uuid) RETURNS SETOF dbo.McAddressBookFolder
LANGUAGE sql STABLE AS $$
  SELECT * FROM dbo.McAddressBookFolder WHERE bf_id = id;
$$;

CREATE FUNCTION dbo.McAddressBookFolderSelectByAbId(abId uuid) RETURNS SETOF dbo.McAddressBookFolder
LANGUAGE sql STABLE AS $$
  SELECT * FROM dbo.McAddressBookFolder WHERE ab_id = abId;
$$;

CREATE FUNCTION dbo.McAddressBookFolderInsert(addrbookId uuid, name text, parentId uuid) RETURNS uuid
LANGUAGE sql AS $$
  INSERT INTO dbo.McAddressBookFolder (bf_id, ab_id, bf_parent, bf_name)
  VALUES (gen_random_uuid(), addrbookId, parentId, name)
  RETURNING bf_id;
$$;

-- A NULL name or parent keeps the stored one (Rename sends no parent).
CREATE FUNCTION dbo.McAddressBookFolderUpdate(id uuid, name text, parentId uuid) RETURNS void
LANGUAGE sql AS $$
  UPDATE dbo.McAddressBookFolder SET bf_name = coalesce(name, bf_name), bf_parent = coalesce(parentId, bf_parent)
  WHERE bf_id = id;
$$;

-- The folder with its contacts, their group memberships and favourite marks; AddressBookFolder
-- removes the subfolders first.
CREATE FUNCTION dbo.McAddressBookFolderDelete(id uuid) RETURNS void
LANGUAGE sql AS $$
  DELETE FROM dbo.McAddressBookContactGroup WHERE cg_id IN (SELECT ct_id FROM dbo.McAddressBookContact WHERE bf_id = id)
    OR ct_id IN (SELECT ct_id FROM dbo.McAddressBookContact WHERE bf_id = id);
  DELETE FROM dbo.McAddressBookFavorite WHERE ct_id IN (SELECT ct_id FROM dbo.McAddressBookContact WHERE bf_id = id);
  DELETE FROM dbo.McAddressBookContact WHERE bf_id = id;
  DELETE FROM dbo.McAddressBookFolder WHERE bf_id = id;
$$;

-- The book with its folders and the rights on it (removing a root folder that is not the
-- user's own book).
CREATE FUNCTION dbo.McRsAddressBookDelete(id uuid) RETURNS void
LANGUAGE sql AS $$
  SELECT dbo.McAddressBookFolderDelete(bf_id) FROM dbo.McAddressBookFolder WHERE ab_id = id;
  DELETE FROM dbo.McResourceDomainUser WHERE resourceId = id;
  DELETE FROM dbo.McRsAddressBook WHERE ab_id = id;
$$;

---- Contacts and contact groups

CREATE FUNCTION dbo.McAddressBookContactSelectByFolderId(folderId uuid) RETURNS SETOF dbo.McAddressBookContact
LANGUAGE sql STABLE AS $$
  SELECT * FROM dbo.McAddressBookContact WHERE bf_id = folderId ORDER BY ct_type, ct_display;
$$;

-- The contacts of the listed folders of one book (folderIdList: 'id','id',...; empty: every
-- folder) that meet subQuery, AddressBook.Search's T-SQL condition on the ct_ columns.
CREATE FUNCTION dbo.McAddressBookContactSearch(abId uuid, folderIdList text, subQuery text)
RETURNS SETOF dbo.McAddressBookContact
LANGUAGE plpgsql STABLE AS $$
BEGIN
  RETURN QUERY EXECUTE format('SELECT c.* FROM dbo.McAddressBookContact c JOIN dbo.McAddressBookFolder f ON f.bf_id = c.bf_id
      WHERE f.ab_id = %L AND (%s) AND (%s) ORDER BY c.ct_display',
    abId, CASE WHEN folderIdList = '' THEN 'true' ELSE 'c.bf_id IN (' || folderIdList || ')' END, dbo.McMailboxMsgCond(subQuery));
END $$;

-- The same over every address book the user may read.
CREATE FUNCTION dbo.McAddressBookContactSearchAll(userId uuid, subQuery text) RETURNS SETOF dbo.McAddressBookContact
LANGUAGE plpgsql STABLE AS $$
BEGIN
  RETURN QUERY EXECUTE format('SELECT c.* FROM dbo.McAddressBookContact c JOIN dbo.McAddressBookFolder f ON f.bf_id = c.bf_id
      JOIN dbo.McResourceRightsOfUser(%L) r ON r.resourceId = f.ab_id WHERE (r.accessFlag & 1) <> 0 AND (%s) ORDER BY c.ct_display',
    userId, dbo.McMailboxMsgCond(subQuery));
END $$;

-- The new contact's id comes as the one row (the cursor) and the text pointer of its picture
-- as the wrapper's ref pointer. nickName and jobPager have no column: nothing reads them.
CREATE FUNCTION dbo.McAddressBookContactInsert(folderId uuid, ctType integer, firstName text, lastName text,
    middleName text, displayName text, title text, nickName text, email text, homeStreet text, homeCity text,
    homeZipcode text, homeState text, homeCountry text, homePhone text, homeFax text, homeMobile text,
    homeWebPage text, jobStreet text, jobCity text, jobZipcode text, jobState text, jobCountry text,
    jobWebPage text, jobPhone text, jobFax text, jobPager text, jobCompany text, jobTitle text,
    jobDepartment text, jobOffice text, memo text, email2 text, email3 text, birthday timestamp, INOUT pointer bytea,
    OUT result refcursor)
LANGUAGE plpgsql AS $$
DECLARE id uuid;
BEGIN
  INSERT INTO dbo.McAddressBookContact AS c (ct_id, bf_id, ct_type, ct_firstname, ct_lastname, ct_middlename,
      ct_display, ct_title, ct_email, ct_home_street, ct_home_city, ct_home_zipcode, ct_home_state,
      ct_home_country, ct_home_phone, ct_home_fax, ct_home_mobile, ct_home_webpage, ct_job_street,
      ct_job_city, ct_job_zipcode, ct_job_state, ct_job_country, ct_job_webpage, ct_job_phone, ct_job_fax,
      ct_job_company, ct_job_title, ct_job_department, ct_job_office, ct_memo, ct_email2, ct_email3, ct_birthday)
  VALUES (gen_random_uuid(), folderId, ctType, firstName, lastName, middleName, displayName, title, email,
      homeStreet, homeCity, homeZipcode, homeState, homeCountry, homePhone, homeFax, homeMobile, homeWebPage,
      jobStreet, jobCity, jobZipcode, jobState, jobCountry, jobWebPage, jobPhone, jobFax, jobCompany, jobTitle,
      jobDepartment, jobOffice, coalesce(memo, ''), email2, email3, birthday)
  RETURNING c.ct_id INTO id;
  pointer := uuid_send(id);
  OPEN result FOR SELECT id AS ct_id;
END $$;

-- A NULL memo keeps the stored one (Contact.Update sends NULL for a memo never set). The picture
-- is emptied, to be written again through the pointer handed back: an update without an image
-- file leaves none (Contact.Update's note: to keep it, pass the image GetImage gives).
CREATE FUNCTION dbo.McAddressBookContactUpdate(id uuid, firstName text, lastName text, middleName text,
    displayName text, title text, nickName text, email text, homeStreet text, homeCity text, homeZipcode text,
    homeState text, homeCountry text, homePhone text, homeFax text, homeMobile text, homeWebPage text,
    jobStreet text, jobCity text, jobZipcode text, jobState text, jobCountry text, jobWebPage text,
    jobPhone text, jobFax text, jobPager text, jobCompany text, jobTitle text, jobDepartment text,
    jobOffice text, memo text, email2 text, email3 text, birthday timestamp, INOUT pointer bytea)
LANGUAGE sql AS $$
  UPDATE dbo.McAddressBookContact SET ct_firstname = firstName, ct_lastname = lastName,
      ct_middlename = middleName, ct_display = displayName, ct_title = title, ct_email = email,
      ct_home_street = homeStreet, ct_home_city = homeCity, ct_home_zipcode = homeZipcode,
      ct_home_state = homeState, ct_home_country = homeCountry, ct_home_phone = homePhone,
      ct_home_fax = homeFax, ct_home_mobile = homeMobile, ct_home_webpage = homeWebPage,
      ct_job_street = jobStreet, ct_job_city = jobCity, ct_job_zipcode = jobZipcode,
      ct_job_state = jobState, ct_job_country = jobCountry, ct_job_webpage = jobWebPage,
      ct_job_phone = jobPhone, ct_job_fax = jobFax, ct_job_company = jobCompany, ct_job_title = jobTitle,
      ct_job_department = jobDepartment, ct_job_office = jobOffice, ct_memo = coalesce(memo, ct_memo),
      ct_email2 = email2, ct_email3 = email3, ct_birthday = birthday, ct_picture = ''
  WHERE ct_id = McAddressBookContactUpdate.id
  RETURNING uuid_send(ct_id);
$$;

CREATE FUNCTION dbo.McAddressBookContactDelete(id uuid) RETURNS void
LANGUAGE sql AS $$
  DELETE FROM dbo.McAddressBookContactGroup WHERE cg_id = id OR ct_id = id;
  DELETE FROM dbo.McAddressBookFavorite WHERE ct_id = id;
  DELETE FROM dbo.McAddressBookContact WHERE ct_id = id;
$$;

CREATE FUNCTION dbo.McAddressBookContactMove(id uuid, folderId uuid) RETURNS void
LANGUAGE sql AS $$
  UPDATE dbo.McAddressBookContact SET bf_id = folderId WHERE ct_id = id;
$$;

-- The address book of a folder (NULL: no such folder).
CREATE FUNCTION dbo.McspLdapGetAddressBookId(folderId uuid, OUT addrBookId uuid)
LANGUAGE sql STABLE AS $$
  SELECT ab_id FROM dbo.McAddressBookFolder WHERE bf_id = folderId;
$$;

-- A group's members.
CREATE FUNCTION dbo.McAddressBookContactGroupSelectById(groupId uuid)
RETURNS TABLE (ct_id uuid, ct_display text, ct_email text)
LANGUAGE sql STABLE AS $$
  SELECT c.ct_id, c.ct_display, c.ct_email FROM dbo.McAddressBookContactGroup g
    JOIN dbo.McAddressBookContact c ON c.ct_id = g.ct_id
  WHERE g.cg_id = groupId ORDER BY c.ct_display;
$$;

CREATE FUNCTION dbo.McAddressBookContactGroupInsert(groupid uuid, contactId uuid) RETURNS void
LANGUAGE sql AS $$
  INSERT INTO dbo.McAddressBookContactGroup (cg_id, ct_id) VALUES (groupid, contactId) ON CONFLICT DO NOTHING;
$$;

CREATE FUNCTION dbo.McAddressBookContactGroupDelete(groupid uuid, contactId uuid) RETURNS void
LANGUAGE sql AS $$
  DELETE FROM dbo.McAddressBookContactGroup WHERE cg_id = groupid AND ct_id = contactId;
$$;

---- Favourites

CREATE FUNCTION dbo.McAddressBookFavoriteSelect(userId uuid, contactId uuid) RETURNS SETOF dbo.McAddressBookFavorite
LANGUAGE sql STABLE AS $$
  SELECT * FROM dbo.McAddressBookFavorite WHERE du_id = userId AND ct_id = contactId;
$$;

CREATE FUNCTION dbo.McAddressBookFavoriteSelectByUser(userId uuid) RETURNS SETOF dbo.McAddressBookContact
LANGUAGE sql STABLE AS $$
  SELECT c.* FROM dbo.McAddressBookFavorite f JOIN dbo.McAddressBookContact c ON c.ct_id = f.ct_id
  WHERE f.du_id = userId ORDER BY c.ct_display;
$$;

CREATE FUNCTION dbo.McAddressBookFavoriteInsert(userId uuid, contactId uuid) RETURNS void
LANGUAGE sql AS $$
  INSERT INTO dbo.McAddressBookFavorite (du_id, ct_id) VALUES (userId, contactId) ON CONFLICT DO NOTHING;
$$;

CREATE FUNCTION dbo.McAddressBookFavoriteDelete(userId uuid, contactId uuid) RETURNS void
LANGUAGE sql AS $$
  DELETE FROM dbo.McAddressBookFavorite WHERE du_id = userId AND ct_id = contactId;
$$;

---- Name cards

CREATE FUNCTION dbo.McDomainNameCardSelectById(id uuid) RETURNS SETOF dbo.McDomainNameCard
LANGUAGE sql STABLE AS $$
  SELECT * FROM dbo.McDomainNameCard WHERE dm_id = id;
$$;

CREATE FUNCTION dbo.McUserNameCardSelectById(id uuid) RETURNS SETOF dbo.McUserNameCard
LANGUAGE sql STABLE AS $$
  SELECT * FROM dbo.McUserNameCard WHERE un_id = id;
$$;

CREATE FUNCTION dbo.McUserNameCardDelete(id uuid) RETURNS void
LANGUAGE sql AS $$
  DELETE FROM dbo.McUserNameCard WHERE un_id = id;
$$;

---- Organisations

-- The organisations the user has rights on, with his rights.
CREATE FUNCTION dbo.McRsOrganizationSelectByUser(userId uuid)
RETURNS TABLE (resourceId uuid, or_name text, or_desc text, or_owner_id uuid, accessFlag integer)
LANGUAGE sql STABLE AS $$
  SELECT o.or_id, o.or_name, o.or_desc, o.or_owner_id, r.accessFlag
  FROM dbo.McRsOrganization o JOIN dbo.McResourceRightsOfUser(userId) r ON r.resourceId = o.or_id
  ORDER BY o.or_name;
$$;

CREATE FUNCTION dbo.McRsOrganizationSelectById(id uuid) RETURNS SETOF dbo.McRsOrganization
LANGUAGE sql STABLE AS $$
  SELECT * FROM dbo.McRsOrganization WHERE or_id = id;
$$;

CREATE FUNCTION dbo.McOrganizationSelectById(id uuid) RETURNS SETOF dbo.McOrganization
LANGUAGE sql STABLE AS $$
  SELECT * FROM dbo.McOrganization WHERE orz_id = id;
$$;

-- One node with its title's name (ApprovalDocuments).
CREATE FUNCTION dbo.McOrganizationSelectById2(id uuid)
RETURNS TABLE (orz_id uuid, orz_parent uuid, orz_name text, orz_type integer, orz_member_id uuid, ort_name text)
LANGUAGE sql STABLE AS $$
  SELECT o.orz_id, o.orz_parent, o.orz_name, o.orz_type, o.orz_member_id, t.ort_name
  FROM dbo.McOrganization o LEFT JOIN dbo.McOrgzTitle t ON t.ort_id = o.ort_id WHERE o.orz_id = id;
$$;

-- The children of a node with their titles' names: parts first.
CREATE FUNCTION dbo.McOrganizationSelectByParent(parentId uuid)
RETURNS TABLE (orz_id uuid, or_id uuid, orz_parent uuid, orz_name text, orz_type integer, orz_member_id uuid,
    ort_id uuid, orz_vieworder integer, orz_extmailaddr text, ort_name text)
LANGUAGE sql STABLE AS $$
  SELECT o.orz_id, o.or_id, o.orz_parent, o.orz_name, o.orz_type, o.orz_member_id, o.ort_id, o.orz_vieworder,
      o.orz_extmailaddr, t.ort_name
  FROM dbo.McOrganization o LEFT JOIN dbo.McOrgzTitle t ON t.ort_id = o.ort_id
  WHERE o.orz_parent = parentId ORDER BY o.orz_type, o.orz_vieworder, o.orz_name;
$$;

CREATE FUNCTION dbo.McOrgzTitleSelectByOrId(orId uuid) RETURNS SETOF dbo.McOrgzTitle
LANGUAGE sql STABLE AS $$
  SELECT * FROM dbo.McOrgzTitle WHERE or_id = orId ORDER BY ort_vieworder DESC, ort_name;
$$;

CREATE FUNCTION dbo.McDomainUserSelectAll(domainId uuid) RETURNS SETOF dbo.McDomainUser
LANGUAGE sql STABLE AS $$
  SELECT * FROM dbo.McDomainUser WHERE dm_id = domainId ORDER BY du_userId;
$$;

-- UpdateOrganization's procedures, parameters as it names them. A new part is also the access
-- group of the domain that RebuildAccessGroup fills (ag_id = orz_id).
CREATE FUNCTION dbo.UsOrgzCreatePart(DomainId uuid, OrId uuid, PartName text, ParentId uuid, ViewOrder integer,
    OUT OrzId uuid)
LANGUAGE plpgsql AS $$
BEGIN
  OrzId := gen_random_uuid();
  INSERT INTO dbo.McOrganization (orz_id, or_id, orz_parent, orz_name, orz_type, orz_vieworder)
    VALUES (OrzId, OrId, ParentId, PartName, 1, coalesce(ViewOrder, 0));
  INSERT INTO dbo.McAccessGroup (ag_id, dm_id, ag_name, ag_desc, ag_type) VALUES (OrzId, DomainId, PartName, '', 22);
END $$;

-- A NULL view order keeps the stored one.
CREATE FUNCTION dbo.UsOrgzUpdatePart(OrzId uuid, PartName text, ViewOrder integer) RETURNS void
LANGUAGE sql AS $$
  UPDATE dbo.McOrganization SET orz_name = PartName, orz_vieworder = coalesce(ViewOrder, orz_vieworder) WHERE orz_id = OrzId;
  UPDATE dbo.McAccessGroup SET ag_name = PartName WHERE ag_id = OrzId;
$$;

CREATE FUNCTION dbo.UsOrgzCreateMember(DomainId uuid, OrId uuid, MemberName text, MemberId uuid, ParentId uuid,
    TitleId uuid, OUT OrzId uuid)
LANGUAGE sql AS $$
  INSERT INTO dbo.McOrganization (orz_id, or_id, orz_parent, orz_name, orz_type, orz_member_id, ort_id)
  VALUES (gen_random_uuid(), OrId, ParentId, MemberName, 2, MemberId, TitleId)
  RETURNING orz_id;
$$;

CREATE FUNCTION dbo.UsOrgzUpdateMember(OrzId uuid, MemberName text, TitleId uuid) RETURNS void
LANGUAGE sql AS $$
  UPDATE dbo.McOrganization SET orz_name = MemberName, ort_id = TitleId WHERE orz_id = OrzId;
$$;

-- The node with everything below it; the access groups of the parts go with them.
CREATE FUNCTION dbo.UsOrgzDeleteItem(OrzId uuid) RETURNS void
LANGUAGE sql AS $$
  WITH RECURSIVE t(id) AS (SELECT OrzId UNION ALL
      SELECT o.orz_id FROM dbo.McOrganization o JOIN t ON o.orz_parent = t.id),
    u AS (DELETE FROM dbo.McAccessGroupUser WHERE ag_id IN (SELECT id FROM t)),
    g AS (DELETE FROM dbo.McAccessGroup WHERE ag_id IN (SELECT id FROM t))
  DELETE FROM dbo.McOrganization WHERE orz_id IN (SELECT id FROM t);
$$;

CREATE FUNCTION dbo.McAccessGroupUserDelete(groupId uuid, userId uuid) RETURNS void
LANGUAGE sql AS $$
  DELETE FROM dbo.McAccessGroupUser WHERE ag_id = groupId AND du_id = userId;
$$;

CREATE FUNCTION dbo.McOrgzTitleInsert(orId uuid, name text, viewOrder integer) RETURNS uuid
LANGUAGE sql AS $$
  INSERT INTO dbo.McOrgzTitle (ort_id, or_id, ort_name, ort_vieworder) VALUES (gen_random_uuid(), orId, name, viewOrder)
  RETURNING ort_id;
$$;

CREATE FUNCTION dbo.McOrganizationInsert(orId uuid, name text, nodeType integer, memberId uuid, parentId uuid) RETURNS uuid
LANGUAGE sql AS $$
  INSERT INTO dbo.McOrganization (orz_id, or_id, orz_parent, orz_name, orz_type, orz_member_id)
  VALUES (gen_random_uuid(), orId, parentId, name, nodeType, memberId)
  RETURNING orz_id;
$$;

-- The three-argument wrapper sends no view order: the stored one stays.
CREATE FUNCTION dbo.McOrganizationUpdate2(id uuid, name text, ortId uuid, viewOrder integer DEFAULT NULL) RETURNS void
LANGUAGE sql AS $$
  UPDATE dbo.McOrganization SET orz_name = name, ort_id = ortId, orz_vieworder = coalesce(viewOrder, orz_vieworder)
  WHERE orz_id = id;
$$;
