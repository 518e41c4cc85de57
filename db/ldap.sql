-- LDAP directory sync (AuxLib.LdapConnector): shared address books, address-book folders and
-- contacts, and the look-ups that find where a contact is published.

-- The look-ups read McDomain.dm_flag, which db/user.sql adds after this file is loaded: their
-- bodies are checked when they run, not when they are made.
SET check_function_bodies = false;

-- Mcsp.RsAddressBookFlag: 1 SyncLDAP marks a shared address book, published to the directory
-- as a whole; a user's address book without it holds the user's private contacts.
ALTER TABLE dbo.McRsAddressBook ADD COLUMN IF NOT EXISTS ab_flag integer NOT NULL DEFAULT 0;

-- A root folder has bf_parent = the empty GUID (not NULL).
CREATE TABLE dbo.McAddressBookFolder (
  bf_id     uuid PRIMARY KEY,
  ab_id     uuid NOT NULL,
  bf_parent uuid NOT NULL,
  bf_name   text NOT NULL
);

-- The code casts the text columns straight to string, so they are never NULL.
CREATE TABLE dbo.McAddressBookContact (
  ct_id             uuid PRIMARY KEY,
  bf_id             uuid NOT NULL,
  ct_type           integer NOT NULL DEFAULT 1,   -- Mcsp.ContactType: 1 contact, 2 group
  ct_firstname      text NOT NULL DEFAULT '',
  ct_lastname       text NOT NULL DEFAULT '',
  ct_middlename     text NOT NULL DEFAULT '',
  ct_display        text NOT NULL DEFAULT '',
  ct_title          text NOT NULL DEFAULT '',
  ct_email          text NOT NULL DEFAULT '',
  ct_email2         text,
  ct_email3         text,
  ct_birthday       timestamp,
  ct_memo           text NOT NULL DEFAULT '',
  ct_home_street    text NOT NULL DEFAULT '',
  ct_home_city      text NOT NULL DEFAULT '',
  ct_home_zipcode   text NOT NULL DEFAULT '',
  ct_home_state     text NOT NULL DEFAULT '',
  ct_home_country   text NOT NULL DEFAULT '',
  ct_home_phone     text NOT NULL DEFAULT '',
  ct_home_fax       text NOT NULL DEFAULT '',
  ct_home_mobile    text NOT NULL DEFAULT '',
  ct_home_webpage   text NOT NULL DEFAULT '',
  ct_job_street     text NOT NULL DEFAULT '',
  ct_job_city       text NOT NULL DEFAULT '',
  ct_job_zipcode    text NOT NULL DEFAULT '',
  ct_job_state      text NOT NULL DEFAULT '',
  ct_job_country    text NOT NULL DEFAULT '',
  ct_job_webpage    text NOT NULL DEFAULT '',
  ct_job_phone      text NOT NULL DEFAULT '',
  ct_job_fax        text NOT NULL DEFAULT '',
  ct_job_company    text NOT NULL DEFAULT '',
  ct_job_title      text NOT NULL DEFAULT '',
  ct_job_department text NOT NULL DEFAULT '',
  ct_job_office     text NOT NULL DEFAULT ''
);

CREATE FUNCTION dbo.McAddressBookContactSelectById(id uuid) RETURNS SETOF dbo.McAddressBookContact
LANGUAGE sql AS $$
  SELECT * FROM dbo.McAddressBookContact WHERE ct_id = id;
$$;

-- The contacts (not the groups) in every folder of an address book.
CREATE FUNCTION dbo.McspLdapGetAddrBookContacts(id uuid) RETURNS SETOF dbo.McAddressBookContact
LANGUAGE sql AS $$
  SELECT c.* FROM dbo.McAddressBookContact c
    JOIN dbo.McAddressBookFolder f ON f.bf_id = c.bf_id
  WHERE f.ab_id = id AND c.ct_type = 1;
$$;

-- A contact in a user's own address book that is not shared: the user and the user's domain.
CREATE FUNCTION dbo.McspLdapGetPrivateOwnerFromContact(contactId uuid)
RETURNS TABLE (dm_id uuid, dm_name text, dm_flag integer, du_userid text, ab_id uuid)
LANGUAGE sql AS $$
  SELECT d.dm_id, d.dm_name, d.dm_flag, u.du_userId, a.ab_id
  FROM dbo.McAddressBookContact c
    JOIN dbo.McAddressBookFolder f ON f.bf_id = c.bf_id
    JOIN dbo.McRsAddressBook a ON a.ab_id = f.ab_id
    JOIN dbo.McDomainUser u ON u.du_id = a.ab_owner_id
    JOIN dbo.McDomain d ON d.dm_id = u.dm_id
  WHERE c.ct_id = contactId AND (a.ab_flag & 1) = 0;
$$;

-- A contact in a shared address book (ab_flag SyncLDAP): the book and its owner's domain.
CREATE FUNCTION dbo.McspLdapGetShareOwnerFromContact(contactId uuid)
RETURNS TABLE (dm_id uuid, dm_name text, dm_flag integer, ab_id uuid)
LANGUAGE sql AS $$
  SELECT d.dm_id, d.dm_name, d.dm_flag, a.ab_id
  FROM dbo.McAddressBookContact c
    JOIN dbo.McAddressBookFolder f ON f.bf_id = c.bf_id
    JOIN dbo.McRsAddressBook a ON a.ab_id = f.ab_id
    JOIN dbo.McDomainUser u ON u.du_id = a.ab_owner_id
    JOIN dbo.McDomain d ON d.dm_id = u.dm_id
  WHERE c.ct_id = contactId AND (a.ab_flag & 1) <> 0;
$$;
