-- Tables read by the document-manager service.
CREATE TABLE IF NOT EXISTS SystemSetting (
    Property varchar(100) NOT NULL,
    Value text
);

CREATE TABLE IF NOT EXISTS Document (
    DocumentID serial PRIMARY KEY,
    FileName text NOT NULL,
    EmailTo text,
    IsSent boolean NOT NULL DEFAULT false
);
