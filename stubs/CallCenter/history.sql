-- Sample call-center history for the stand-in to send to the server's Hst port
-- (`sql FILE` on its standard input, or --sql FILE). It writes a small morning of data through
-- the schema's functions (src/ccrs.sql), the way the call center does: three agent logins (one a
-- supervisor) with their sessions, two skill sets with their enable periods, and three finished
-- calls whose connections fill every blob kind between them.
--
-- Report range to ask for: 2026-12-13 09:00:00 to 11:00:00 UTC. All times here are UTC and lie
-- in that range. The report query takes the server's local time; with the server in UTC:
--   QType=rpt&QStartDate=2026-12-13&QStartTime=09:00:00&QEndDate=2026-12-13&QEndTime=11:00:00&QDataType=all
--
-- Format: a statement ends with ';' at the end of a line and may span lines; lines starting with
-- '--' are skipped (no comment after code on a line). psql -f runs the file the same way.
-- Literals: smallint arguments quoted ('12'), guids '\x<32 hex>'::bytea, bits B'1', times
-- 'YYYY-MM-DD HH:MM:SS' (UTC).
--
-- Sending the file again: agent logins, skill-set enables, skill-set lines and agents, calls and
-- connections fail with "duplicate key" (the server skips those); every session start is guarded
-- with NOT EXISTS and does nothing; every end and every UPDATE sets the same values again.
--
-- Guids: the first 8 bytes are zero, so the report shows them in the same hex order as here
-- ({00000000-0000-0000-2026-1213a0000101} for '\x000000000000000020261213a0000101'):
--   agent logins   ...20261213a0000101 Alice (101), ...a0000102 Bob (102), ...a0000103 Carol (103)
--   skill sets     ...20261213b0000101 Sales (1), ...b0000201 and ...b0000202 Customer Support (2)
--   calls          ...20261213c0000001, ...c0000002, ...c0000003
--   connections    ...20261213d00000CN (call C, connection N)
--
-- Codes: agt_type 1 Voice, 3 Both; logout reason 2 Manual, 3 Forced; routing method 1 LeastBusy,
-- 2 Priority; dn_type 1 set, 2 CDN; call_type 1 CCV, 3 CCVD, 6 IntIn, 7 IntOut; dev_type 0 agent,
-- 1 skill set; connection reason 0 DirectCall, 1 RtgStep, 13 Conf; final disconnect reason
-- 0 ManualHangUp, 4 IPDisc; routing table 0 Day; priority reason 0 OriginalValue, 1 CLIDDNISRule,
-- 2 CallerInputRule, 3 OverflowRule.
--
-- Blobs (call_conn, no function writes them) are built from fields: int2send gives a 2-byte
-- big-endian id, int4send(extract(epoch ...)) a 4-byte big-endian time_t, '\xNN' one byte,
-- rpad(text, n)::bytea a fixed-width text. Entry sizes: agent 5, activity code 40, help request 4,
-- help response 11, skill set 15, priority 6, caller-input rule 22, supervised 10, conference 24,
-- hold / text chat / browser 8.
--
-- The story (UTC):
--   09:00 Sales (1) and Customer Support (2) enabled, nobody logged in; Carol logs in 09:00:30,
--         into Customer Support from her set 09:00:45.
--   09:05 Alice logs in, into both skill sets 09:05:30. 09:10 Bob logs in, Sales from his set,
--         Customer Support from his PC.
--   09:19:50 call 1 (line 17) arrives at Sales; CLID/DNIS rule and caller input raise its
--         priority; Alice answers 09:20:10, asks for help twice (declined 09:23, accepted 09:25),
--         Carol supervises 09:25:20-09:30:00, two holds, activity codes, hang-up 09:32, wrap.
--   09:24-09:31 Bob not ready: both skill sets have all agents busy.
--   09:38-09:41:25 Alice and Bob not ready: Sales all agents busy.
--   09:40 call 2 (line 18, voice and web) queues at Sales, primary alert and overflow 09:41;
--         Bob answers 09:41:30 with text chat and co-browsing; 09:50 he calls Carol (call 3,
--         internal) and conferences her in until 09:53; the web side closes 10:02, wrap.
--   10:00 Customer Support's configuration changes: a new enable period with line 20.
--   10:30 Bob forced out of Customer Support; Carol not ready 10:30-10:40.
--   10:44-10:55 everyone logs out; 10:58 both skill sets disabled.

-- =============================================================================================
-- Skill set 1, Sales: one enable period 09:00:00-10:58:00
-- =============================================================================================
select ss_enable('\x000000000000000020261213b0000101'::bytea, '1', '2026-12-13 09:00:00', 'Sales', '5001', '10', '5', '1', '5101', '5100');
insert into ss_line (guid, line) values ('\x000000000000000020261213b0000101'::bytea, 17), ('\x000000000000000020261213b0000101'::bytea, 18);
insert into ss_agt (guid, agt_id) values ('\x000000000000000020261213b0000101'::bytea, 101), ('\x000000000000000020261213b0000101'::bytea, 102), ('\x000000000000000020261213b0000101'::bytea, 104);
select ss_no_agt_avail_start('\x000000000000000020261213b0000101'::bytea, '2026-12-13 09:00:00')
 where not exists (select 1 from ss_no_agt_time where guid = '\x000000000000000020261213b0000101'::bytea and start_no_agt = '2026-12-13 09:00:00');
select ss_no_agt_avail_end('\x000000000000000020261213b0000101'::bytea, '2026-12-13 09:05:30');
select ss_all_agt_busy_start('\x000000000000000020261213b0000101'::bytea, '2026-12-13 09:24:00')
 where not exists (select 1 from ss_agt_busy_time where guid = '\x000000000000000020261213b0000101'::bytea and start_busy = '2026-12-13 09:24:00');
select ss_all_agt_busy_end('\x000000000000000020261213b0000101'::bytea, '2026-12-13 09:31:00');
select ss_all_agt_busy_start('\x000000000000000020261213b0000101'::bytea, '2026-12-13 09:38:00')
 where not exists (select 1 from ss_agt_busy_time where guid = '\x000000000000000020261213b0000101'::bytea and start_busy = '2026-12-13 09:38:00');
select ss_all_agt_busy_end('\x000000000000000020261213b0000101'::bytea, '2026-12-13 09:41:25');
select ss_no_agt_avail_start('\x000000000000000020261213b0000101'::bytea, '2026-12-13 10:49:00')
 where not exists (select 1 from ss_no_agt_time where guid = '\x000000000000000020261213b0000101'::bytea and start_no_agt = '2026-12-13 10:49:00');
select ss_no_agt_avail_end('\x000000000000000020261213b0000101'::bytea, '2026-12-13 10:58:00');
select ss_disable('\x000000000000000020261213b0000101'::bytea, '2026-12-13 10:58:00');

-- =============================================================================================
-- Skill set 2, Customer Support: enable period 09:00:00-10:00:00, then (delay answer 10 s,
-- line 20 added) 10:00:00-10:58:00. The second ss_enable ends the first period. No MWI DN.
-- =============================================================================================
select ss_enable('\x000000000000000020261213b0000201'::bytea, '2', '2026-12-13 09:00:00', 'Customer Support', '5002', '15', '0', '2', '', '5100');
insert into ss_line (guid, line) values ('\x000000000000000020261213b0000201'::bytea, 19);
insert into ss_agt (guid, agt_id) values ('\x000000000000000020261213b0000201'::bytea, 101), ('\x000000000000000020261213b0000201'::bytea, 102), ('\x000000000000000020261213b0000201'::bytea, 103);
select ss_no_agt_avail_start('\x000000000000000020261213b0000201'::bytea, '2026-12-13 09:00:00')
 where not exists (select 1 from ss_no_agt_time where guid = '\x000000000000000020261213b0000201'::bytea and start_no_agt = '2026-12-13 09:00:00');
select ss_no_agt_avail_end('\x000000000000000020261213b0000201'::bytea, '2026-12-13 09:00:45');
select ss_all_agt_busy_start('\x000000000000000020261213b0000201'::bytea, '2026-12-13 09:24:00')
 where not exists (select 1 from ss_agt_busy_time where guid = '\x000000000000000020261213b0000201'::bytea and start_busy = '2026-12-13 09:24:00');
select ss_all_agt_busy_end('\x000000000000000020261213b0000201'::bytea, '2026-12-13 09:31:00');

select ss_enable('\x000000000000000020261213b0000202'::bytea, '2', '2026-12-13 10:00:00', 'Customer Support', '5002', '15', '10', '2', '', '5100');
insert into ss_line (guid, line) values ('\x000000000000000020261213b0000202'::bytea, 19), ('\x000000000000000020261213b0000202'::bytea, 20);
insert into ss_agt (guid, agt_id) values ('\x000000000000000020261213b0000202'::bytea, 101), ('\x000000000000000020261213b0000202'::bytea, 102), ('\x000000000000000020261213b0000202'::bytea, 103);
select ss_no_agt_avail_start('\x000000000000000020261213b0000202'::bytea, '2026-12-13 10:54:00')
 where not exists (select 1 from ss_no_agt_time where guid = '\x000000000000000020261213b0000202'::bytea and start_no_agt = '2026-12-13 10:54:00');
select ss_no_agt_avail_end('\x000000000000000020261213b0000202'::bytea, '2026-12-13 10:58:00');
select ss_disable('\x000000000000000020261213b0000202'::bytea, '2026-12-13 10:58:00');

-- =============================================================================================
-- Carol White (103): supervisor, voice, auto logout; login 09:00:30-10:55:00.
-- Customer Support from set 4103; supervisor mode 09:15-09:35 with monitoring while she helps
-- Alice (09:25:20-09:30:00); on call 3 09:50:05-09:53:00; not ready 10:30-10:40.
-- =============================================================================================
select agt_login('\x000000000000000020261213a0000103'::bytea, '103', 'Carol White', '1', B'1', B'1', B'0', '2026-12-13 09:00:30');
select agt_ss_set_login('\x000000000000000020261213a0000103'::bytea, '2', '4103', '1', '2026-12-13 09:00:45')
 where not exists (select 1 from agt_ss_set where guid = '\x000000000000000020261213a0000103'::bytea and ssid = 2 and login = '2026-12-13 09:00:45');
select agt_idle_start('\x000000000000000020261213a0000103'::bytea, '2026-12-13 09:01:00')
 where not exists (select 1 from agt_idle where guid = '\x000000000000000020261213a0000103'::bytea and start_idle = '2026-12-13 09:01:00');
select agt_idle_end('\x000000000000000020261213a0000103'::bytea, '2026-12-13 09:15:00');
select agt_super_mode_start('\x000000000000000020261213a0000103'::bytea, '2026-12-13 09:15:00')
 where not exists (select 1 from agt_super_mode where guid = '\x000000000000000020261213a0000103'::bytea and start_super_mode = '2026-12-13 09:15:00');
select agt_monitor_start('\x000000000000000020261213a0000103'::bytea, '2026-12-13 09:25:20')
 where not exists (select 1 from agt_monitor_time where guid = '\x000000000000000020261213a0000103'::bytea and start_monitor = '2026-12-13 09:25:20');
select agt_monitor_end('\x000000000000000020261213a0000103'::bytea, '2026-12-13 09:30:00');
select agt_super_mode_end('\x000000000000000020261213a0000103'::bytea, '2026-12-13 09:35:00');
select agt_idle_start('\x000000000000000020261213a0000103'::bytea, '2026-12-13 09:35:00')
 where not exists (select 1 from agt_idle where guid = '\x000000000000000020261213a0000103'::bytea and start_idle = '2026-12-13 09:35:00');
select agt_idle_end('\x000000000000000020261213a0000103'::bytea, '2026-12-13 09:50:05');
select agt_idle_start('\x000000000000000020261213a0000103'::bytea, '2026-12-13 09:53:00')
 where not exists (select 1 from agt_idle where guid = '\x000000000000000020261213a0000103'::bytea and start_idle = '2026-12-13 09:53:00');
select agt_idle_end('\x000000000000000020261213a0000103'::bytea, '2026-12-13 10:30:00');
select agt_not_ready_start('\x000000000000000020261213a0000103'::bytea, '2026-12-13 10:30:00')
 where not exists (select 1 from agt_not_ready where guid = '\x000000000000000020261213a0000103'::bytea and start_not_ready = '2026-12-13 10:30:00');
select agt_not_ready_end('\x000000000000000020261213a0000103'::bytea, '2026-12-13 10:40:00');
select agt_idle_start('\x000000000000000020261213a0000103'::bytea, '2026-12-13 10:40:00')
 where not exists (select 1 from agt_idle where guid = '\x000000000000000020261213a0000103'::bytea and start_idle = '2026-12-13 10:40:00');
select agt_idle_end('\x000000000000000020261213a0000103'::bytea, '2026-12-13 10:54:00');
select agt_ss_set_logout('\x000000000000000020261213a0000103'::bytea, '2', '2026-12-13 10:54:00', '2');
select agt_logout('\x000000000000000020261213a0000103'::bytea, '2026-12-13 10:55:00');

-- =============================================================================================
-- Alice Smith (101): voice, auto answer; login 09:05:00-10:50:00.
-- Sales (priority 1) and Customer Support (priority 2) from set 4101; call 1 09:20:10-09:32:00,
-- supervised by Carol in Sales 09:25:20-09:30:00, wrap on its connection 09:32:00-09:34:00;
-- not ready 09:36-09:45.
-- =============================================================================================
select agt_login('\x000000000000000020261213a0000101'::bytea, '101', 'Alice Smith', '1', B'0', B'0', B'1', '2026-12-13 09:05:00');
select agt_ss_set_login('\x000000000000000020261213a0000101'::bytea, '1', '4101', '1', '2026-12-13 09:05:30')
 where not exists (select 1 from agt_ss_set where guid = '\x000000000000000020261213a0000101'::bytea and ssid = 1 and login = '2026-12-13 09:05:30');
select agt_ss_set_login('\x000000000000000020261213a0000101'::bytea, '2', '4101', '2', '2026-12-13 09:05:30')
 where not exists (select 1 from agt_ss_set where guid = '\x000000000000000020261213a0000101'::bytea and ssid = 2 and login = '2026-12-13 09:05:30');
select agt_idle_start('\x000000000000000020261213a0000101'::bytea, '2026-12-13 09:06:00')
 where not exists (select 1 from agt_idle where guid = '\x000000000000000020261213a0000101'::bytea and start_idle = '2026-12-13 09:06:00');
select agt_idle_end('\x000000000000000020261213a0000101'::bytea, '2026-12-13 09:20:10');
select agt_supervised_start('\x000000000000000020261213a0000101'::bytea, '103', '1', '2026-12-13 09:25:20')
 where not exists (select 1 from agt_supervised_info where guid = '\x000000000000000020261213a0000101'::bytea and start_supervised = '2026-12-13 09:25:20');
select agt_supervised_end('\x000000000000000020261213a0000101'::bytea, '2026-12-13 09:30:00');
select agt_wrap_start('\x000000000000000020261213a0000101'::bytea, '\x000000000000000020261213d0000102'::bytea, '2026-12-13 09:32:00')
 where not exists (select 1 from agt_wrap where guid = '\x000000000000000020261213a0000101'::bytea and start_wrap = '2026-12-13 09:32:00');
select agt_wrap_end('\x000000000000000020261213a0000101'::bytea, '2026-12-13 09:34:00');
select agt_idle_start('\x000000000000000020261213a0000101'::bytea, '2026-12-13 09:34:00')
 where not exists (select 1 from agt_idle where guid = '\x000000000000000020261213a0000101'::bytea and start_idle = '2026-12-13 09:34:00');
select agt_idle_end('\x000000000000000020261213a0000101'::bytea, '2026-12-13 09:36:00');
select agt_not_ready_start('\x000000000000000020261213a0000101'::bytea, '2026-12-13 09:36:00')
 where not exists (select 1 from agt_not_ready where guid = '\x000000000000000020261213a0000101'::bytea and start_not_ready = '2026-12-13 09:36:00');
select agt_not_ready_end('\x000000000000000020261213a0000101'::bytea, '2026-12-13 09:45:00');
select agt_idle_start('\x000000000000000020261213a0000101'::bytea, '2026-12-13 09:45:00')
 where not exists (select 1 from agt_idle where guid = '\x000000000000000020261213a0000101'::bytea and start_idle = '2026-12-13 09:45:00');
select agt_idle_end('\x000000000000000020261213a0000101'::bytea, '2026-12-13 10:49:00');
select agt_ss_set_logout('\x000000000000000020261213a0000101'::bytea, '1', '2026-12-13 10:49:00', '2');
select agt_ss_set_logout('\x000000000000000020261213a0000101'::bytea, '2', '2026-12-13 10:49:00', '2');
select agt_logout('\x000000000000000020261213a0000101'::bytea, '2026-12-13 10:50:00');

-- =============================================================================================
-- Bob Jones (102): voice and web ("Both"); login 09:10:00-10:45:00.
-- Sales from set 4102 (priority 1), Customer Support from his PC (priority 3, forced out 10:30);
-- not ready 09:24-09:31 and 09:38-09:41:25; call 2 09:41:30-10:02:00 (call 3 to Carol in it),
-- wrap on its connection 10:02:00-10:03:30.
-- =============================================================================================
select agt_login('\x000000000000000020261213a0000102'::bytea, '102', 'Bob Jones', '3', B'0', B'0', B'0', '2026-12-13 09:10:00');
select agt_ss_set_login('\x000000000000000020261213a0000102'::bytea, '1', '4102', '1', '2026-12-13 09:10:30')
 where not exists (select 1 from agt_ss_set where guid = '\x000000000000000020261213a0000102'::bytea and ssid = 1 and login = '2026-12-13 09:10:30');
select agt_ss_pc_login('\x000000000000000020261213a0000102'::bytea, '2', '3', '2026-12-13 09:10:30')
 where not exists (select 1 from agt_ss_pc where guid = '\x000000000000000020261213a0000102'::bytea and ssid = 2 and login = '2026-12-13 09:10:30');
select agt_idle_start('\x000000000000000020261213a0000102'::bytea, '2026-12-13 09:11:00')
 where not exists (select 1 from agt_idle where guid = '\x000000000000000020261213a0000102'::bytea and start_idle = '2026-12-13 09:11:00');
select agt_idle_end('\x000000000000000020261213a0000102'::bytea, '2026-12-13 09:24:00');
select agt_not_ready_start('\x000000000000000020261213a0000102'::bytea, '2026-12-13 09:24:00')
 where not exists (select 1 from agt_not_ready where guid = '\x000000000000000020261213a0000102'::bytea and start_not_ready = '2026-12-13 09:24:00');
select agt_not_ready_end('\x000000000000000020261213a0000102'::bytea, '2026-12-13 09:31:00');
select agt_idle_start('\x000000000000000020261213a0000102'::bytea, '2026-12-13 09:31:00')
 where not exists (select 1 from agt_idle where guid = '\x000000000000000020261213a0000102'::bytea and start_idle = '2026-12-13 09:31:00');
select agt_idle_end('\x000000000000000020261213a0000102'::bytea, '2026-12-13 09:38:00');
select agt_not_ready_start('\x000000000000000020261213a0000102'::bytea, '2026-12-13 09:38:00')
 where not exists (select 1 from agt_not_ready where guid = '\x000000000000000020261213a0000102'::bytea and start_not_ready = '2026-12-13 09:38:00');
select agt_not_ready_end('\x000000000000000020261213a0000102'::bytea, '2026-12-13 09:41:25');
select agt_wrap_start('\x000000000000000020261213a0000102'::bytea, '\x000000000000000020261213d0000202'::bytea, '2026-12-13 10:02:00')
 where not exists (select 1 from agt_wrap where guid = '\x000000000000000020261213a0000102'::bytea and start_wrap = '2026-12-13 10:02:00');
select agt_wrap_end('\x000000000000000020261213a0000102'::bytea, '2026-12-13 10:03:30');
select agt_idle_start('\x000000000000000020261213a0000102'::bytea, '2026-12-13 10:03:30')
 where not exists (select 1 from agt_idle where guid = '\x000000000000000020261213a0000102'::bytea and start_idle = '2026-12-13 10:03:30');
select agt_ss_pc_logout('\x000000000000000020261213a0000102'::bytea, '2', '2026-12-13 10:30:00', '3');
select agt_idle_end('\x000000000000000020261213a0000102'::bytea, '2026-12-13 10:44:00');
select agt_ss_set_logout('\x000000000000000020261213a0000102'::bytea, '1', '2026-12-13 10:44:00', '2');
select agt_logout('\x000000000000000020261213a0000102'::bytea, '2026-12-13 10:45:00');

-- =============================================================================================
-- Call 1: line 17, CLID 6135550101, DNIS 8005550001, 09:19:50-09:32:00, hung up (0).
-- CLID/DNIS rule (line 17, CLID 613, DNIS 8005550001) applies at once.
-- Connection 1: Sales CDN 5001, 09:19:50-09:20:10; skill set 1, day table, entered at the
--   connection start, no alerts, final step 3; priority 3 (original) -> 2 (CLID/DNIS rule)
--   09:19:50 -> 1 (caller input rule) 09:20:00; caller-input rule table 1, match "1", step 2.
-- Connection 2: Alice's set 4101 by routing step, 09:20:10-09:32:00; agent 101 in skill set 1,
--   auto answered, answered; help requests 09:23:00 (Carol declines 09:23:10) and 09:25:00
--   (Carol accepts 09:25:20); supervised by 103 09:25:20-09:30:00; holds 09:22:00-09:22:45 and
--   09:30:30-09:31:00; activity codes 42 and 17 pegged 09:31:00-09:31:05, 90 pegged
--   09:31:40-09:31:42.
-- =============================================================================================
select call_begin('\x000000000000000020261213c0000001'::bytea, '0', '0', '17', '17', '6135550101', '8005550001', '2026-12-13 09:19:50');
select call_clid_rule_save('\x000000000000000020261213c0000001'::bytea, '17', '613', '8005550001');
select call_conn_begin('\x000000000000000020261213d0000101'::bytea, '\x000000000000000020261213c0000001'::bytea, '5001', '2', '1', '1', '0', '1', '2026-12-13 09:19:50');
update call_conn set end_conn = '2026-12-13 09:20:10',
 ss_info = '\x01'::bytea || '\x00'::bytea
  || int4send(extract(epoch from timestamp '2026-12-13 09:19:50')::integer)
  || '\x00000000'::bytea || '\x00000000'::bytea || '\x03'::bytea,
 ss_pri_info = '\x03'::bytea || int4send(extract(epoch from timestamp '2026-12-13 09:19:50')::integer) || '\x00'::bytea
  || '\x02'::bytea || int4send(extract(epoch from timestamp '2026-12-13 09:19:50')::integer) || '\x01'::bytea
  || '\x01'::bytea || int4send(extract(epoch from timestamp '2026-12-13 09:20:00')::integer) || '\x02'::bytea,
 caller_input_rule_info = '\x01'::bytea || rpad('1', 20)::bytea || '\x02'::bytea
 where guid = '\x000000000000000020261213d0000101'::bytea;
select call_conn_begin('\x000000000000000020261213d0000102'::bytea, '\x000000000000000020261213c0000001'::bytea, '4101', '1', '1', '0', '1', '2', '2026-12-13 09:20:10');
update call_conn set end_conn = '2026-12-13 09:32:00',
 agt_info = int2send('101'::smallint) || '\x01'::bytea || '\x01'::bytea || '\x01'::bytea,
 ac_info = int4send(extract(epoch from timestamp '2026-12-13 09:31:00')::integer)
  || int4send(extract(epoch from timestamp '2026-12-13 09:31:05')::integer)
  || rpad('42', 16)::bytea || rpad('Sale closed', 16)::bytea
  || int4send(extract(epoch from timestamp '2026-12-13 09:31:00')::integer)
  || int4send(extract(epoch from timestamp '2026-12-13 09:31:05')::integer)
  || rpad('17', 16)::bytea || rpad('Upsell offered', 16)::bytea
  || int4send(extract(epoch from timestamp '2026-12-13 09:31:40')::integer)
  || int4send(extract(epoch from timestamp '2026-12-13 09:31:42')::integer)
  || rpad('90', 16)::bytea || rpad('Follow-up call', 16)::bytea,
 help_req_info = int4send(extract(epoch from timestamp '2026-12-13 09:23:00')::integer)
  || int4send(extract(epoch from timestamp '2026-12-13 09:25:00')::integer),
 help_req_resp_info = int4send(extract(epoch from timestamp '2026-12-13 09:23:00')::integer)
  || int2send('103'::smallint) || int4send(extract(epoch from timestamp '2026-12-13 09:23:10')::integer) || '\x00'::bytea
  || int4send(extract(epoch from timestamp '2026-12-13 09:25:00')::integer)
  || int2send('103'::smallint) || int4send(extract(epoch from timestamp '2026-12-13 09:25:20')::integer) || '\x01'::bytea,
 supervised_info = int2send('103'::smallint)
  || int4send(extract(epoch from timestamp '2026-12-13 09:25:20')::integer)
  || int4send(extract(epoch from timestamp '2026-12-13 09:30:00')::integer),
 hold_info = int4send(extract(epoch from timestamp '2026-12-13 09:22:00')::integer)
  || int4send(extract(epoch from timestamp '2026-12-13 09:22:45')::integer)
  || int4send(extract(epoch from timestamp '2026-12-13 09:30:30')::integer)
  || int4send(extract(epoch from timestamp '2026-12-13 09:31:00')::integer)
 where guid = '\x000000000000000020261213d0000102'::bytea;
update call set end_call = '2026-12-13 09:32:00', final_disc_reason = 0 where guid = '\x000000000000000020261213c0000001'::bytea;
select done_with_call('\x000000000000000020261213c0000001'::bytea, '2026-12-13 09:32:00');

-- =============================================================================================
-- Call 2: line 18, voice and web (CCVD), CLID 6135550123, DNIS 8005550001, 09:40:00-10:02:00,
-- ended by the web side (4, IPDisc).
-- Connection 1: Sales CDN 5001, 09:40:00-09:41:30; skill set 1, day table, entered at the
--   connection start, primary alert 09:41:00, final step 2; priority 2 (original) 09:40:00 ->
--   1 (overflow rule) 09:41:00.
-- Connection 2: Bob's set 4102 by routing step, 09:41:30-10:02:00; agent 102 in skill set 1,
--   answered; conference with call 3 09:50:30-09:53:00; text chat 09:42:00-09:50:00; browser
--   09:42:30-09:48:00 and 09:53:30-09:58:00.
-- =============================================================================================
select call_begin('\x000000000000000020261213c0000002'::bytea, '0', '7001', '18', '18', '6135550123', '8005550001', '2026-12-13 09:40:00');
select call_conn_begin('\x000000000000000020261213d0000201'::bytea, '\x000000000000000020261213c0000002'::bytea, '5001', '2', '3', '1', '0', '1', '2026-12-13 09:40:00');
update call_conn set end_conn = '2026-12-13 09:41:30',
 ss_info = '\x01'::bytea || '\x00'::bytea
  || int4send(extract(epoch from timestamp '2026-12-13 09:40:00')::integer)
  || int4send(extract(epoch from timestamp '2026-12-13 09:41:00')::integer)
  || '\x00000000'::bytea || '\x02'::bytea,
 ss_pri_info = '\x02'::bytea || int4send(extract(epoch from timestamp '2026-12-13 09:40:00')::integer) || '\x00'::bytea
  || '\x01'::bytea || int4send(extract(epoch from timestamp '2026-12-13 09:41:00')::integer) || '\x03'::bytea
 where guid = '\x000000000000000020261213d0000201'::bytea;
select call_conn_begin('\x000000000000000020261213d0000202'::bytea, '\x000000000000000020261213c0000002'::bytea, '4102', '1', '3', '0', '1', '2', '2026-12-13 09:41:30');
update call_conn set end_conn = '2026-12-13 10:02:00',
 agt_info = int2send('102'::smallint) || '\x01'::bytea || '\x00'::bytea || '\x01'::bytea,
 conf_info = '\x000000000000000020261213c0000003'::bytea
  || int4send(extract(epoch from timestamp '2026-12-13 09:50:30')::integer)
  || int4send(extract(epoch from timestamp '2026-12-13 09:53:00')::integer),
 textchat_info = int4send(extract(epoch from timestamp '2026-12-13 09:42:00')::integer)
  || int4send(extract(epoch from timestamp '2026-12-13 09:50:00')::integer),
 browser_info = int4send(extract(epoch from timestamp '2026-12-13 09:42:30')::integer)
  || int4send(extract(epoch from timestamp '2026-12-13 09:48:00')::integer)
  || int4send(extract(epoch from timestamp '2026-12-13 09:53:30')::integer)
  || int4send(extract(epoch from timestamp '2026-12-13 09:58:00')::integer)
 where guid = '\x000000000000000020261213d0000202'::bytea;
update call set end_call = '2026-12-13 10:02:00', final_disc_reason = 4 where guid = '\x000000000000000020261213c0000002'::bytea;
select done_with_call('\x000000000000000020261213c0000002'::bytea, '2026-12-13 10:02:00');

-- =============================================================================================
-- Call 3: internal, Bob (4102) to Carol (4103), no trunk line, 09:50:00-09:53:00, hung up (0).
-- Connection 1: Bob's set 4102, outgoing internal, direct call, 09:50:00-09:53:00; agent 102,
--   no skill set; conference with call 2 09:50:30-09:53:00.
-- Connection 2: Carol's set 4103, incoming internal, for the conference, 09:50:05-09:53:00;
--   agent 103, no skill set, answered; conference with call 2 09:50:30-09:53:00.
-- =============================================================================================
select call_begin('\x000000000000000020261213c0000003'::bytea, '0', '0', '0', '0', '4102', '4103', '2026-12-13 09:50:00');
select call_conn_begin('\x000000000000000020261213d0000301'::bytea, '\x000000000000000020261213c0000003'::bytea, '4102', '1', '7', '0', '0', '1', '2026-12-13 09:50:00');
update call_conn set end_conn = '2026-12-13 09:53:00',
 agt_info = int2send('102'::smallint) || '\x00'::bytea || '\x00'::bytea || '\x00'::bytea,
 conf_info = '\x000000000000000020261213c0000002'::bytea
  || int4send(extract(epoch from timestamp '2026-12-13 09:50:30')::integer)
  || int4send(extract(epoch from timestamp '2026-12-13 09:53:00')::integer)
 where guid = '\x000000000000000020261213d0000301'::bytea;
select call_conn_begin('\x000000000000000020261213d0000302'::bytea, '\x000000000000000020261213c0000003'::bytea, '4103', '1', '6', '0', '13', '2', '2026-12-13 09:50:05');
update call_conn set end_conn = '2026-12-13 09:53:00',
 agt_info = int2send('103'::smallint) || '\x00'::bytea || '\x00'::bytea || '\x01'::bytea,
 conf_info = '\x000000000000000020261213c0000002'::bytea
  || int4send(extract(epoch from timestamp '2026-12-13 09:50:30')::integer)
  || int4send(extract(epoch from timestamp '2026-12-13 09:53:00')::integer)
 where guid = '\x000000000000000020261213d0000302'::bytea;
update call set end_call = '2026-12-13 09:53:00', final_disc_reason = 0 where guid = '\x000000000000000020261213c0000003'::bytea;
select done_with_call('\x000000000000000020261213c0000003'::bytea, '2026-12-13 09:53:00');
