-- Schema of the reporting database, version 2761.16573.0 (row of ccrsdb_ver).
--
-- Loads into an empty database:  psql -v ON_ERROR_STOP=1 -d ccrs -f ccrs.sql
--
-- Conventions: every "guid" column holds the 16 bytes of System.Guid.ToByteArray() as bytea;
-- every time is UTC in a timestamp without time zone; ids and codes are smallint.
-- The call center writes through the functions below (or plain INSERT/UPDATE); the application
-- server reads with ClientSQLCommands and ends open sessions through DBUtils.
-- The del_from_table definition, the indexes and the functions marked "2.0.6" are the SQL text
-- of DBUpgrade.From205To206 (dbupgrade.cs); keep the two in step.

BEGIN;

-- ---------------------------------------------------------------------------------------------
-- Tables
-- ---------------------------------------------------------------------------------------------

-- One row. Read as new Version(maj_ver, min_ver, rev_ver) by Controller.GetCCServerInfo.
CREATE TABLE ccrsdb_ver (
    maj_ver smallint NOT NULL,
    min_ver smallint NOT NULL,
    rev_ver smallint NOT NULL
);

-- One row: the newest call-center time written so far (every *_start/*_end/login/logout
-- function moves it forward), and the call center's platform and platform version.
CREATE TABLE app_svr_conn_info (
    newestdata timestamp without time zone NOT NULL,
    cc_platform character varying NOT NULL,
    cc_baseline character varying NOT NULL
);

-- One row per agent login session. The flags are character(1) so that they read back as text
-- ('0'/'1'); agt_login still takes bit arguments, which are assigned to them.
CREATE TABLE agt (
    guid bytea NOT NULL,
    id smallint,
    name character(64),
    agt_type smallint,
    super character(1),
    auto_logout character(1),
    auto_ans character(1),
    start_login timestamp without time zone,
    end_login timestamp without time zone,
    CONSTRAINT agt_pkey PRIMARY KEY (guid)
);

-- Column order and count of the agent session tables are fixed: the 2.0.4 to 2.0.5 upgrade
-- reloads them with COPY without a column list.
CREATE TABLE agt_ss_pc (
    guid bytea NOT NULL,
    ssid smallint,
    priority smallint,
    logout_reason smallint,
    login timestamp without time zone,
    logout timestamp without time zone
);

CREATE TABLE agt_ss_set (
    guid bytea NOT NULL,
    ssid smallint,
    dn character(32),
    priority smallint,
    logout_reason smallint,
    login timestamp without time zone,
    logout timestamp without time zone
);

CREATE TABLE agt_supervised_info (
    guid bytea NOT NULL,
    superid smallint,
    ssid smallint,
    start_supervised timestamp without time zone,
    end_supervised timestamp without time zone
);

CREATE TABLE agt_idle (
    guid bytea NOT NULL,
    start_idle timestamp without time zone,
    end_idle timestamp without time zone
);

CREATE TABLE agt_monitor_time (
    guid bytea NOT NULL,
    start_monitor timestamp without time zone,
    end_monitor timestamp without time zone
);

CREATE TABLE agt_not_ready (
    guid bytea NOT NULL,
    start_not_ready timestamp without time zone,
    end_not_ready timestamp without time zone
);

CREATE TABLE agt_super_mode (
    guid bytea NOT NULL,
    start_super_mode timestamp without time zone,
    end_super_mode timestamp without time zone
);

-- guid is the agent login (agt.guid), conn_id the call connection (call_conn.guid).
CREATE TABLE agt_wrap (
    guid bytea NOT NULL,
    conn_id bytea,
    start_wrap timestamp without time zone,
    end_wrap timestamp without time zone
);

-- final_disc_reason holds GlobalData.dbDiscReason.
CREATE TABLE call (
    guid bytea NOT NULL,
    aid smallint,
    mmccid integer,
    start_call timestamp without time zone,
    end_call timestamp without time zone,
    done_with_call timestamp without time zone,
    phys_line smallint,
    targ_line smallint,
    clid character(32),
    dnis character(32),
    clid_rule_line smallint,
    clid_rule_clid character(32),
    clid_rule_dnis character(32),
    final_disc_reason smallint,
    CONSTRAINT call_pkey PRIMARY KEY (guid)
);

-- call_id is call.guid. There is no foreign key: 2.0.6 dropped fk_call_conn_call, reinit_db
-- truncates call on its own, and delete_old_data_call_conn removes the orphans.
-- The bytea columns are the connection's blobs, in the order HistoricalCallData reads them.
CREATE TABLE call_conn (
    guid bytea NOT NULL,
    call_id bytea,
    dn character(32),
    dn_type smallint,
    start_conn timestamp without time zone,
    end_conn timestamp without time zone,
    call_type smallint,
    dev_type smallint,
    reason smallint,
    conn_count smallint,
    agt_info bytea,
    ac_info bytea,
    help_req_info bytea,
    help_req_resp_info bytea,
    ss_info bytea,
    ss_pri_info bytea,
    caller_input_rule_info bytea,
    supervised_info bytea,
    conf_info bytea,
    hold_info bytea,
    textchat_info bytea,
    browser_info bytea,
    CONSTRAINT call_conn_pkey PRIMARY KEY (guid)
);

-- One row per enable period of a skill set; method holds GlobalData.ccrsRtgMethodType.
CREATE TABLE ss (
    guid bytea NOT NULL,
    id smallint,
    enable_start timestamp without time zone,
    enable_end timestamp without time zone,
    name character(64),
    cdn character(32),
    break_time smallint,
    delay_ans smallint,
    method smallint,
    mwi_dn character(32),
    attd_dn character(32),
    CONSTRAINT ss_pkey PRIMARY KEY (guid)
);

CREATE TABLE ss_agt_busy_time (
    guid bytea NOT NULL,
    start_busy timestamp without time zone,
    end_busy timestamp without time zone
);

CREATE TABLE ss_no_agt_time (
    guid bytea NOT NULL,
    start_no_agt timestamp without time zone,
    end_no_agt timestamp without time zone
);

-- The lines and the agents configured for one enable period of a skill set (ss.guid). They go
-- with their ss row, which is how reinit_db's "delete from ss" clears them.
CREATE TABLE ss_line (
    guid bytea NOT NULL,
    line smallint NOT NULL,
    CONSTRAINT ss_line_pkey PRIMARY KEY (guid, line),
    CONSTRAINT fk_ss_line_ss FOREIGN KEY (guid) REFERENCES ss (guid) ON DELETE CASCADE
);

CREATE TABLE ss_agt (
    guid bytea NOT NULL,
    agt_id smallint NOT NULL,
    CONSTRAINT ss_agt_pkey PRIMARY KEY (guid, agt_id),
    CONSTRAINT fk_ss_agt_ss FOREIGN KEY (guid) REFERENCES ss (guid) ON DELETE CASCADE
);

-- 2.0.6: the purge rotation state, exactly one row.
CREATE TABLE del_from_table (
count smallint,
id smallint
) WITHOUT OIDS;

insert into del_from_table values(cast (0 as smallint), cast (0 as smallint));

-- Result row of get_agt_wrap_sessions.
CREATE TYPE agt_wrap_sessions_t AS (
    conn_id bytea,
    start_wrap timestamp without time zone,
    end_wrap timestamp without time zone
);

-- ---------------------------------------------------------------------------------------------
-- Indexes
-- ---------------------------------------------------------------------------------------------

-- 2.0.6
create index i_call_call_end on call using btree(end_call);

create index i_agt_wrap_guid on agt_wrap using btree(guid);

create index i_agt_wrap_end_wrap on agt_wrap using btree(end_wrap);

create index i_call_start_call on call using btree(start_call);

create index i_agt_ss_pc_logout on agt_ss_pc using btree(logout);

create index i_agt_ss_set_logout on agt_ss_set using btree(logout);

create index i_agt_super_mode_end_super_mode on agt_super_mode using btree(end_super_mode);

create index i_ss_enable_end on ss using btree(enable_end);

create index i_ss_agt_busy_time_end_busy on ss_agt_busy_time using btree(end_busy);

create index i_ss_no_agt_time_end_no_agt on ss_no_agt_time using btree(guid);

create index i_call_conn_end_conn on call_conn using btree(end_conn);

-- The per-login and per-skill-set look-ups of ClientSQLCommands.
create index i_agt_ss_pc_guid on agt_ss_pc using btree(guid);
create index i_agt_ss_set_guid on agt_ss_set using btree(guid);
create index i_agt_supervised_info_guid on agt_supervised_info using btree(guid);
create index i_agt_idle_guid on agt_idle using btree(guid);
create index i_agt_monitor_time_guid on agt_monitor_time using btree(guid);
create index i_agt_not_ready_guid on agt_not_ready using btree(guid);
create index i_agt_super_mode_guid on agt_super_mode using btree(guid);
create index i_ss_agt_busy_time_guid on ss_agt_busy_time using btree(guid);
create index i_call_conn_call_id on call_conn using btree(call_id);

-- ---------------------------------------------------------------------------------------------
-- Functions
-- ---------------------------------------------------------------------------------------------

-- 2.0.6
CREATE OR REPLACE FUNCTION delete_oldest_call_data() RETURNS timestamp without time zone
    AS $$
declare
    c_rec record;
    callcount int;
    endTime timestamp without time zone;
begin
    select count(*) into callcount from call;
    if(callcount > 16000) then
        for c_rec in (select guid, end_call from call where end_call is not null and done_with_call is not null order by end_call asc limit (callcount - 16000)) loop
            endTime = c_rec.end_call;
        end loop;

        return endTime;
    else
        return (cast ('1970-01-01 00:00:00' as timestamp without time zone));
    end if;
end;
$$ language plpgsql;

CREATE OR REPLACE FUNCTION delete_old_data_agt(timestamp without time zone) RETURNS void
    AS $_$
    delete from agt where end_login is not null and end_login <= $1;
    delete from call where end_call is not null and done_with_call is not null and end_call <= $1;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION delete_old_data_agt_idle(timestamp without time zone) RETURNS void
    AS $_$
delete from agt_idle where end_idle is not null and end_idle <= $1;
delete from call where done_with_call is not null and end_call <= $1;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION delete_old_data_agt_monitor_time(timestamp without time zone) RETURNS void
    AS $_$
delete from agt_monitor_time where end_monitor is not null and end_monitor <= $1;
delete from call where done_with_call is not null and end_call <= $1;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION delete_old_data_agt_not_ready(timestamp without time zone) RETURNS void
    AS $_$
delete from agt_not_ready where end_not_ready is not null and end_not_ready <= $1;
delete from call where done_with_call is not null and end_call <= $1;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION delete_old_data_agt_ss_pc(timestamp without time zone) RETURNS void
    AS $_$
delete from agt_ss_pc where logout is not null and logout <= $1;
delete from call where done_with_call is not null and end_call <= $1;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION delete_old_data_agt_ss_set(timestamp without time zone) RETURNS void
    AS $_$
delete from agt_ss_set where logout is not null and logout <= $1;
delete from call where done_with_call is not null and end_call <= $1;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION delete_old_data_agt_super_mode(timestamp without time zone) RETURNS void
    AS $_$
delete from agt_super_mode where end_super_mode is not null and end_super_mode <= $1;
delete from call where done_with_call is not null and end_call <= $1;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION delete_old_data_agt_supervised_info(timestamp without time zone) RETURNS void
    AS $_$
delete from agt_supervised_info where end_supervised is not null and end_supervised <= $1;
delete from call where done_with_call is not null and end_call <= $1;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION delete_old_data_ss(timestamp without time zone) RETURNS void
    AS $_$
delete from ss where enable_end is not null and enable_end <= $1;
delete from call where done_with_call is not null and end_call <= $1;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION delete_old_data_ss_agt_busy_time(timestamp without time zone) RETURNS void
    AS $_$
delete from ss_agt_busy_time where end_busy is not null and end_busy <= $1;
delete from call where done_with_call is not null and end_call <= $1;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION delete_old_data_ss_no_agt_time(timestamp without time zone) RETURNS void
    AS $_$
delete from ss_no_agt_time where end_no_agt is not null and end_no_agt <= $1;
delete from call where done_with_call is not null and end_call <= $1;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION delete_old_data_call_conn(timestamp without time zone) RETURNS void
    AS $_$
delete from call where done_with_call is not null and end_call <= $1;
delete from call_conn where end_conn < $1 and ((select count(*) from call where guid = call_id) = 0);
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION delete_old_data_agt_wrap(timestamp without time zone) RETURNS void
    AS $_$
delete from agt_wrap where end_wrap is not null and end_wrap <= $1;
delete from call where done_with_call is not null and end_call <= $1;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION delete_old_data(timestamp without time zone) RETURNS void
    AS $_$
select id,
    case when id=0 then (select * from delete_old_data_agt($1))
        when id=1 then (select * from delete_old_data_agt_ss_pc($1))
        when id=2 then (select * from delete_old_data_agt_ss_set($1))
        when id=3 then (select * from delete_old_data_agt_supervised_info($1))
        when id=4 then (select * from delete_old_data_ss($1))
        when id=5 then (select * from delete_old_data_agt_idle($1))
        when id=6 then (select * from delete_old_data_agt_monitor_time($1))
        when id=7 then (select * from delete_old_data_agt_not_ready($1))
        when id=8 then (select * from delete_old_data_agt_super_mode($1))
        when id=9 then (select * from delete_old_data_ss_agt_busy_time($1))
        when id=10 then (select * from delete_old_data_ss_no_agt_time($1))
        when id=11 then (select * from delete_old_data_call_conn($1))
        when id=12 then (select * from delete_old_data_agt_wrap($1))
        end
    from del_from_table;

    update del_from_table set id=(((select id from del_from_table) + 1) % 13);
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION delete_oldest_data() RETURNS void
    AS $$
select count,
    case when count=0 then (select * from delete_old_data((select * from delete_oldest_call_data())))
        end
    from del_from_table;

    update del_from_table set count=(((select count from del_from_table) + 1) % 10);
$$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION agt_idle_end(bytea, timestamp without time zone) RETURNS void
    AS $_$
update agt_idle set end_idle=$2 where guid=$1 and end_idle is null;
update app_svr_conn_info set newestdata=$2 where newestdata < $2;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION agt_idle_start(bytea, timestamp without time zone) RETURNS void
    AS $_$
insert into agt_idle (guid, start_idle) values ($1, $2);
update app_svr_conn_info set newestdata=$2 where newestdata < $2;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION agt_login(bytea, smallint, character, smallint, bit, bit, bit, timestamp without time zone) RETURNS void
    AS $_$
insert into agt (guid, id, name, agt_type, super, auto_logout, auto_ans, start_login) values ($1, $2, $3, $4, $5, $6, $7, $8);
update app_svr_conn_info set newestdata=$8 where newestdata < $8;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION agt_logout(bytea, timestamp without time zone) RETURNS void
    AS $_$
update agt set end_login = $2 where guid = $1;
update app_svr_conn_info set newestdata=$2 where newestdata < $2;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION agt_monitor_end(bytea, timestamp without time zone) RETURNS void
    AS $_$
update agt_monitor_time set end_monitor=$2 where guid=$1 and end_monitor is null;
update app_svr_conn_info set newestdata=$2 where newestdata < $2;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION agt_monitor_start(bytea, timestamp without time zone) RETURNS void
    AS $_$
insert into agt_monitor_time (guid, start_monitor) values ($1, $2);
update app_svr_conn_info set newestdata=$2 where newestdata < $2;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION agt_not_ready_end(bytea, timestamp without time zone) RETURNS void
    AS $_$
update agt_not_ready set end_not_ready = $2 where guid = $1 and end_not_ready is null;
update app_svr_conn_info set newestdata=$2 where newestdata < $2;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION agt_not_ready_start(bytea, timestamp without time zone) RETURNS void
    AS $_$
insert into agt_not_ready (guid, start_not_ready) values ($1, $2);
update app_svr_conn_info set newestdata=$2 where newestdata < $2;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION agt_ss_pc_login(bytea, smallint, smallint, timestamp without time zone) RETURNS void
    AS $_$
insert into agt_ss_pc (guid, ssid, priority, logout_reason, login) values ($1, $2, $3, 0, $4);
update app_svr_conn_info set newestdata=$4 where newestdata < $4;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION agt_ss_pc_logout(bytea, smallint, timestamp without time zone, smallint) RETURNS void
    AS $_$
update agt_ss_pc set logout=$3, logout_reason=$4 where guid=$1 and ssid=$2 and logout is null;
update app_svr_conn_info set newestdata=$3 where newestdata < $3;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION agt_ss_set_login(bytea, smallint, character, smallint, timestamp without time zone) RETURNS void
    AS $_$
insert into agt_ss_set (guid, ssid, dn, priority, logout_reason, login) values ($1, $2, $3, $4, 0, $5);
update app_svr_conn_info set newestdata=$5 where newestdata < $5;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION agt_ss_set_logout(bytea, smallint, timestamp without time zone, smallint) RETURNS void
    AS $_$
update agt_ss_set set logout=$3, logout_reason=$4 where guid=$1 and ssid=$2 and logout is null;
update app_svr_conn_info set newestdata=$3 where newestdata < $3;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION agt_super_mode_end(bytea, timestamp without time zone) RETURNS void
    AS $_$
update agt_super_mode set end_super_mode=$2 where guid=$1 and end_super_mode is null;
update app_svr_conn_info set newestdata=$2 where newestdata < $2;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION agt_super_mode_start(bytea, timestamp without time zone) RETURNS void
    AS $_$
insert into agt_super_mode (guid, start_super_mode) values ($1, $2);
update app_svr_conn_info set newestdata=$2 where newestdata < $2;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION agt_supervised_end(bytea, timestamp without time zone) RETURNS void
    AS $_$
update agt_supervised_info set end_supervised = $2 where guid=$1 and end_supervised is null;
update app_svr_conn_info set newestdata=$2 where newestdata < $2;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION agt_supervised_start(bytea, smallint, smallint, timestamp without time zone) RETURNS void
    AS $_$
insert into agt_supervised_info (guid, superid, ssid, start_supervised) values ($1, $2, $3, $4);
update app_svr_conn_info set newestdata=$4 where newestdata < $4;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION agt_wrap_end(bytea, timestamp without time zone) RETURNS void
    AS $_$
update agt_wrap set end_wrap=$2 where guid=$1 and end_wrap is null;
update app_svr_conn_info set newestdata=$2 where newestdata < $2;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION agt_wrap_start(bytea, bytea, timestamp without time zone) RETURNS void
    AS $_$
insert into agt_wrap (guid, conn_id, start_wrap) values ($1, $2, $3);
update app_svr_conn_info set newestdata=$3 where newestdata < $3;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION call_begin(bytea, smallint, integer, smallint, smallint, character, character, timestamp without time zone) RETURNS void
    AS $_$
select * from delete_oldest_data();
insert into call (guid, aid, mmccid, start_call, phys_line, targ_line, clid, dnis) values ($1, $2, $3, $8, $4, $5, $6, $7);
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION call_clid_rule_save(bytea, smallint, character, character) RETURNS void
    AS $_$
update call set clid_rule_line = $2, clid_rule_clid = $3, clid_rule_dnis = $4 where guid = $1;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION call_conn_begin(bytea, bytea, character, smallint, smallint, smallint, smallint, smallint, timestamp without time zone) RETURNS void
    AS $_$
insert into call_conn (guid, CALL_ID, DN, DN_TYPE, START_CONN, CALL_TYPE, DEV_TYPE, REASON, CONN_COUNT) VALUES ($1, $2, $3, $4, $9, $5, $6, $7, $8);
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION done_with_call(bytea, timestamp without time zone) RETURNS void
    AS $_$
update call set done_with_call = $2 where guid = $1;
update app_svr_conn_info set newestdata=$2 where newestdata < $2;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION ss_all_agt_busy_end(bytea, timestamp without time zone) RETURNS void
    AS $_$
update SS_AGT_BUSY_TIME SET END_BUSY = $2 where guid = $1 and end_busy is null;
update app_svr_conn_info set newestdata=$2 where newestdata < $2;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION ss_all_agt_busy_start(bytea, timestamp without time zone) RETURNS void
    AS $_$
insert into ss_agt_busy_time (guid, start_busy) values ($1, $2);
update app_svr_conn_info set newestdata=$2 where newestdata < $2;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION ss_disable(bytea, timestamp without time zone) RETURNS void
    AS $_$
update ss set enable_end = $2 where guid = $1;
update app_svr_conn_info set newestdata=$2 where newestdata < $2;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION ss_enable(bytea, smallint, timestamp without time zone, character, character, smallint, smallint, smallint, character, character) RETURNS void
    AS $_$
insert into ss (guid, id, enable_start, name, cdn, break_time, delay_ans, method, mwi_dn, attd_dn) values ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10);
update ss set enable_end = $3 where enable_end is null and id = $2 and enable_start < $3;
update app_svr_conn_info set newestdata=$3 where newestdata < $3;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION ss_no_agt_avail_end(bytea, timestamp without time zone) RETURNS void
    AS $_$
update ss_no_agt_time set end_no_agt=$2 where guid=$1 and end_no_agt is null;
update app_svr_conn_info set newestdata=$2 where newestdata < $2;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION ss_no_agt_avail_start(bytea, timestamp without time zone) RETURNS void
    AS $_$
insert into ss_no_agt_time (guid, start_no_agt) values ($1, $2);
update app_svr_conn_info set newestdata=$2 where newestdata < $2;
$_$
    LANGUAGE sql;

CREATE OR REPLACE FUNCTION get_agt_wrap_sessions(bytea, timestamp without time zone, timestamp without time zone) RETURNS SETOF agt_wrap_sessions_t
    AS $_$
-- VERY long sql statement basically means select agent wrap info that fits the time criteria and where the conn id is still in the table and the call is still in the table
-- this is to make sure that the client gets agent wrap sessions only for calls that are in the database. Since the query is indexed it shouldn't be so bad to perform.
select conn_id, start_wrap, end_wrap from agt_wrap where guid = $1 and start_wrap <= $3 and (end_wrap >= $2 or end_wrap is null) and ((select count(*) from call where guid = (select call_id from call_conn where guid = conn_id limit 1)) <> 0);
$_$
    LANGUAGE sql STABLE;

CREATE OR REPLACE FUNCTION reinit_db() RETURNS void
    AS $$
delete from ss;
truncate table ss_agt_busy_time;
truncate table ss_no_agt_time;
truncate table agt;
truncate table agt_ss_pc;
truncate table agt_ss_set;
truncate table agt_supervised_info;
truncate table agt_idle;
truncate table agt_monitor_time;
truncate table agt_not_ready;
truncate table agt_super_mode;
truncate table agt_wrap;
truncate table call;
truncate table call_conn;
truncate table app_svr_conn_info;
truncate table del_from_table;
insert into app_svr_conn_info values ('1970-01-01 00:00:00', 'Unknown', 'Unknown');
insert into del_from_table values(0, 0);
$$
    LANGUAGE sql;

-- The DBUtils routines, called with the end time (or the two platform strings) as their only
-- arguments. Each closes what is still open at $1; a session that started after $1 is left
-- alone, so no span ends before it starts.

-- Agent logins and every agent session; skill-set logins get logout reason 5
-- (ccrsAgtLogoutReason.enLogoutShutdown).
CREATE OR REPLACE FUNCTION logout_all_agents(timestamp without time zone) RETURNS void
    AS $_$
update agt_idle set end_idle=$1 where end_idle is null and start_idle <= $1;
update agt_monitor_time set end_monitor=$1 where end_monitor is null and start_monitor <= $1;
update agt_not_ready set end_not_ready=$1 where end_not_ready is null and start_not_ready <= $1;
update agt_super_mode set end_super_mode=$1 where end_super_mode is null and start_super_mode <= $1;
update agt_supervised_info set end_supervised=$1 where end_supervised is null and start_supervised <= $1;
update agt_wrap set end_wrap=$1 where end_wrap is null and start_wrap <= $1;
update agt_ss_pc set logout=$1, logout_reason=5 where logout is null and login <= $1;
update agt_ss_set set logout=$1, logout_reason=5 where logout is null and login <= $1;
update agt set end_login=$1 where end_login is null and start_login <= $1;
update app_svr_conn_info set newestdata=$1 where newestdata < $1;
$_$
    LANGUAGE sql;

-- Skill-set enable periods with their all-agents-busy and no-agents spans.
CREATE OR REPLACE FUNCTION end_all_ss_sessions(timestamp without time zone) RETURNS void
    AS $_$
update ss_agt_busy_time set end_busy=$1 where end_busy is null and start_busy <= $1;
update ss_no_agt_time set end_no_agt=$1 where end_no_agt is null and start_no_agt <= $1;
update ss set enable_end=$1 where enable_end is null and enable_start <= $1;
update app_svr_conn_info set newestdata=$1 where newestdata < $1;
$_$
    LANGUAGE sql;

-- Calls and their connections; a call ended here gets final disconnect reason 7
-- (dbDiscReason.enErrRecover) unless it has one, and is marked done.
CREATE OR REPLACE FUNCTION end_all_active_calls(timestamp without time zone) RETURNS void
    AS $_$
update call_conn set end_conn=$1 where end_conn is null and start_conn <= $1;
update call set end_call=$1, final_disc_reason=coalesce(final_disc_reason, 7) where end_call is null and start_call <= $1;
update call set done_with_call=$1 where done_with_call is null and start_call <= $1;
update app_svr_conn_info set newestdata=$1 where newestdata < $1;
$_$
    LANGUAGE sql;

-- The call center's platform and platform version; a missing one is stored as 'Unknown', as
-- the columns are read back as non-null strings.
CREATE OR REPLACE FUNCTION set_svr_conn_info(character varying, character varying) RETURNS void
    AS $_$
update app_svr_conn_info set cc_platform=coalesce($1, 'Unknown'), cc_baseline=coalesce($2, 'Unknown');
$_$
    LANGUAGE sql;

-- ---------------------------------------------------------------------------------------------
-- Rows
-- ---------------------------------------------------------------------------------------------

insert into ccrsdb_ver (maj_ver, min_ver, rev_ver) values (2761, 16573, 0);
insert into app_svr_conn_info values ('1970-01-01 00:00:00', 'Unknown', 'Unknown');

COMMIT;
