-- TIFQueueProcessor's database: the tables that DbAccess reads and the TIF_QUEUE_PKG package,
-- here in PostgreSQL's dialect, with the package as the schema tif_queue_pkg. Each function takes
-- its arguments in the order that DbAccess adds its parameters.

CREATE TABLE tif_queue_status (
    tif_queue_status_id numeric(10) PRIMARY KEY,
    code varchar(30) NOT NULL,
    name varchar(100) NOT NULL
);
INSERT INTO tif_queue_status VALUES
    (1, 'WAITING', 'Čeká na odeslání'),
    (2, 'WAITING_FOR_RESPONSE', 'Čeká na odpověď'),
    (3, 'SUCCESS', 'Zpracováno'),
    (4, 'FAILED', 'Chyba');

CREATE TABLE tif_entity_type (
    tif_entity_type_id numeric(10) PRIMARY KEY,
    code varchar(30) NOT NULL,
    name varchar(100) NOT NULL
);
INSERT INTO tif_entity_type VALUES (1, 'ESSK_GROUP', 'Skupina'), (2, 'ESSK_SUBJECT', 'Subjekt');

CREATE SEQUENCE tif_cis_error_seq;
CREATE TABLE tif_cis_error (
    tif_cis_error_id numeric(10) PRIMARY KEY DEFAULT nextval('tif_cis_error_seq'),
    error_code varchar(100) NOT NULL,
    description varchar(4000),
    max_send_attemp smallint NOT NULL,
    send_time smallint NOT NULL
);

CREATE TABLE mnozinovy_subjekt (subjekt_id numeric(10) PRIMARY KEY, nazev varchar(255));
CREATE TABLE zakladni_subjekt (subjekt_id numeric(10) PRIMARY KEY, nazev varchar(255));

CREATE SEQUENCE tif_queue_seq;
CREATE TABLE tif_queue (
    tif_queue_id numeric(10) PRIMARY KEY DEFAULT nextval('tif_queue_seq'),
    group_identifier varchar(100) NOT NULL,
    service_system varchar(100) NOT NULL,
    service_name varchar(100) NOT NULL,
    service_version varchar(30) NOT NULL,
    request_description varchar(4000),
    entity_id numeric(10),
    tif_entity_type_id numeric(10) NOT NULL REFERENCES tif_entity_type,
    request text NOT NULL,
    tif_queue_status_id numeric(10) NOT NULL REFERENCES tif_queue_status,
    msgid varchar(100),
    uuid varchar(100),
    send_attempt_count numeric(5) NOT NULL DEFAULT 0,
    first_send_attempt timestamp,
    last_send_attempt timestamp,
    response text,
    error text,
    tif_cis_error_id numeric(10) REFERENCES tif_cis_error,
    created_at timestamp NOT NULL,
    created_by varchar(100) NOT NULL,
    modified_at timestamp,
    modified_by varchar(100)
);

CREATE SCHEMA tif_queue_pkg;

CREATE FUNCTION tif_queue_pkg.enqueuerequest(a_group_identifier varchar, a_service_system varchar, a_service_name varchar,
    a_service_version varchar, a_request_description varchar, a_entity_id integer, a_entity_type_code varchar,
    a_request varchar, a_created_at timestamp, a_created_by varchar) RETURNS integer
LANGUAGE sql AS $$
    INSERT INTO tif_queue (group_identifier, service_system, service_name, service_version, request_description, entity_id,
                           tif_entity_type_id, request, tif_queue_status_id, created_at, created_by)
    VALUES (a_group_identifier, a_service_system, a_service_name, a_service_version, a_request_description, a_entity_id,
            (SELECT tif_entity_type_id FROM tif_entity_type WHERE code = a_entity_type_code), a_request,
            (SELECT tif_queue_status_id FROM tif_queue_status WHERE code = 'WAITING'), a_created_at, a_created_by)
    RETURNING tif_queue_id::integer;
$$;

CREATE FUNCTION tif_queue_pkg.sendattempt(a_tif_queue_id integer, a_msgid varchar, a_uuid varchar,
    a_attempt_at timestamp, a_attempt_by varchar) RETURNS void
LANGUAGE sql AS $$
    UPDATE tif_queue
       SET msgid = a_msgid, uuid = a_uuid, last_send_attempt = a_attempt_at,
           first_send_attempt = coalesce(first_send_attempt, a_attempt_at),
           send_attempt_count = send_attempt_count + 1,
           tif_queue_status_id = (SELECT tif_queue_status_id FROM tif_queue_status WHERE code = 'WAITING_FOR_RESPONSE'),
           modified_at = a_attempt_at, modified_by = a_attempt_by
     WHERE tif_queue_id = a_tif_queue_id;
$$;

-- modified_at and modified_by are set only when the new status is not WAITING.
CREATE FUNCTION tif_queue_pkg.setresponse(a_tif_queue_id integer, a_status_code varchar, a_response varchar,
    a_error varchar, a_modified_at timestamp, a_modified_by varchar, a_tif_error_id integer,
    a_send_attempt_count integer) RETURNS void
LANGUAGE sql AS $$
    UPDATE tif_queue
       SET tif_queue_status_id = (SELECT tif_queue_status_id FROM tif_queue_status WHERE code = a_status_code),
           response = a_response, error = a_error, tif_cis_error_id = a_tif_error_id,
           send_attempt_count = coalesce(a_send_attempt_count, send_attempt_count),
           modified_at = CASE WHEN a_status_code = 'WAITING' THEN modified_at ELSE a_modified_at END,
           modified_by = CASE WHEN a_status_code = 'WAITING' THEN modified_by ELSE a_modified_by END
     WHERE tif_queue_id = a_tif_queue_id;
$$;

CREATE FUNCTION tif_queue_pkg.setqueueforreprocessing(a_tif_queue_id integer, a_modified_at timestamp,
    a_modified_by varchar) RETURNS void
LANGUAGE sql AS $$
    UPDATE tif_queue
       SET tif_queue_status_id = (SELECT tif_queue_status_id FROM tif_queue_status WHERE code = 'WAITING'),
           send_attempt_count = 0, last_send_attempt = NULL,
           modified_at = a_modified_at, modified_by = a_modified_by
     WHERE tif_queue_id = a_tif_queue_id;
$$;

-- 1 while the group has an item in any status but SUCCESS, else 0.
CREATE FUNCTION tif_queue_pkg.getstateforgroupidentifier(a_group_identifier varchar) RETURNS integer
LANGUAGE sql AS $$
    SELECT CASE WHEN EXISTS (
        SELECT 1 FROM tif_queue q
        JOIN tif_queue_status s ON s.tif_queue_status_id = q.tif_queue_status_id AND s.code <> 'SUCCESS'
        WHERE q.group_identifier = a_group_identifier) THEN 1 ELSE 0 END;
$$;

CREATE FUNCTION tif_queue_pkg.createtiferrorrtype(a_error_code varchar, a_description varchar,
    a_max_send_attempts integer, a_send_time integer) RETURNS integer
LANGUAGE sql AS $$
    INSERT INTO tif_cis_error (error_code, description, max_send_attemp, send_time)
    VALUES (a_error_code, a_description, a_max_send_attempts, a_send_time)
    RETURNING tif_cis_error_id::integer;
$$;
