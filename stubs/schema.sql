-- Stand-in for the host's own tables, which its libraries (stubs/Host) read: users, patients,
-- vaccinations and the service credentials stored for each user. The rows below are demo data for the
-- README's examples.
CREATE TABLE IF NOT EXISTS utenti (
    userid text PRIMARY KEY,
    nome text,
    cognome text,
    codice_fiscale text
);

CREATE TABLE IF NOT EXISTS pazienti (
    id text PRIMARY KEY,
    userid text NOT NULL,
    nome text,
    cognome text,
    codice_fiscale text,
    sesso text,
    data_nascita date
);

CREATE TABLE IF NOT EXISTS vaccinazioni (
    id text NOT NULL,
    id_paziente text NOT NULL,
    id_medico_responsabile text,
    id_esterno text,
    PRIMARY KEY (id, id_paziente)
);

CREATE TABLE IF NOT EXISTS credenziali (
    servizio text NOT NULL,
    userid text NOT NULL,
    username text,
    password text,
    PRIMARY KEY (servizio, userid)
);

INSERT INTO utenti VALUES ('MEDICO01', 'Mario', 'Rossi', 'RSSMRA70A01A952X'), ('MEDICO02', 'Paola', 'Neri', 'NREPLA75C41A952K')
    ON CONFLICT DO NOTHING;
INSERT INTO credenziali VALUES ('EVRALIA', 'MEDICO01', 'medico01', 'segreta') ON CONFLICT DO NOTHING;
INSERT INTO pazienti VALUES
    ('PAZ001', 'MEDICO01', 'Luca', 'Bianchi', 'BNCLCU80A01A952Y', 'M', '1980-01-01'),
    ('PAZ002', 'MEDICO01', 'Giulia', 'Bianchi', 'BNCGLI15A41A952Z', 'F', '2015-01-01'),
    ('PAZ003', 'MEDICO01', 'Anna', 'Verdi', 'VRDNNA95B50A952W', 'F', '1995-02-10')
    ON CONFLICT DO NOTHING;
INSERT INTO vaccinazioni VALUES ('VAC001', 'PAZ001', 'MEDICO01', NULL), ('VAC002', 'PAZ003', 'MEDICO01', NULL)
    ON CONFLICT DO NOTHING;
