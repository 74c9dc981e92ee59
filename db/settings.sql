-- Settings for a run on this machine, against the servers that scripts/services starts.
-- CSSIGR_SSRS_PASSWORD is 'Secret1' encrypted with App.config's SecurityKey:
--   printf 'Secret1' | openssl enc -des-ede -K 01136fc06d7e225ef3f376060a002c12 -nosalt -base64
DELETE FROM SystemSetting;
INSERT INTO SystemSetting (Property, Value) VALUES
    ('DM_EMAILFROM', 'documentmanager@localhost'),
    ('DM_SMTPSERVER', '127.0.0.1'),
    ('DM_ROOTFOLDERPATH', '/var/lib/documentmanager'),
    ('DM_SUBFOLDERSPATH', '/Document Manager/Docs/'),
    ('DM_SERVICE_DEBUG', 'TRUE'),
    ('DM_FTPSERVERNAME', '127.0.0.1:2121'),
    ('DM_FTPUSERNAME', 'documentmanager'),
    ('DM_FTPPASSWORD', 'documentmanager'),
    ('DM_EMAILSUBJECT', 'Your document'),
    ('DM_EMAILBODY', 'Please find your document attached.'),
    ('DM_EMAILBCC', 'archive@localhost'),
    ('CSSIGR_SSRS_PASSWORD', 'Woqxcnev2CE=');
