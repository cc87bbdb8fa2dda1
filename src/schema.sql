-- Tables that the code's own SQL reads and writes, with the columns that its queries use.
CREATE TABLE IF NOT EXISTS user_opzioni (
    userid text NOT NULL,
    opzione text NOT NULL,
    valore text,
    PRIMARY KEY (userid, opzione)
);

CREATE TABLE IF NOT EXISTS autorizzazioni (
    codice text NOT NULL,
    tipo text NOT NULL,
    minorenne text,
    attivata text,
    data_open timestamp,
    userid text,
    data_upd timestamp,
    time_last timestamp
);

CREATE TABLE IF NOT EXISTS tables (
    tableid text NOT NULL,
    tabella text NOT NULL,
    chiave1 text
);

CREATE TABLE IF NOT EXISTS tbl_attributi (
    tabella text NOT NULL,
    attributo text NOT NULL,
    codice text,
    regione text,
    valore text,
    descrizione text,
    oid text,
    data_upd timestamp,
    time_last timestamp
);

CREATE TABLE IF NOT EXISTS cart_virtual (
    virtual_id text NOT NULL,
    virtual_sub_id text NOT NULL,
    item_id text NOT NULL,
    valore text
);

CREATE TABLE IF NOT EXISTS mn_v_prodotti (
    codice_prodotto text NOT NULL,
    descr_alter text
);
