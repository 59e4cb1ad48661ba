CREATE DATABASE IF NOT EXISTS db_sarv_radio;
USE db_sarv_radio;

CREATE TABLE IF NOT EXISTS tbl_grabaciones
(
    IDRegistro BIGINT PRIMARY KEY,
    Canal INT,
    HoraInicio DATETIME,
    HoraFinal DATETIME
);

CREATE TABLE IF NOT EXISTS tbl_status_grabaciones
(
    IDPais INT,
    IDComputadora VARCHAR(100),
    Archivos LONGTEXT,
    IDRegistros LONGTEXT
);
