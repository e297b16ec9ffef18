prompt The ObnoLia metabase for Oracle: tables, procedures and rows, the same as stubs/mariadb/metabase.sql
prompt (the stand-in used where Oracle can't be had). Run by the metabase wizard (ObnoLia.Metabase.Setup.exe)
prompt as the metabase user, statement by statement: a statement starts at a line that begins with create,
prompt alter, declare or begin (so the lines inside a unit are indented); prompt lines and empty lines are
prompt dropped, and plain DDL loses its semicolons. Procedures that return rows open the cursor p_cursor.
prompt Run again for an existing user, it keeps the tables, sequences and rows and replaces the procedures.
prompt
prompt The metabase is a tree of objects (table objects). Types: 0 solutions area, 1 data sources area,
prompt 2 data source, 3 solution, 4 data source reference, 5 connection (login), 6 project, 7 entity,
prompt 8 command, 9 parameter, 10 roles area, 11 service, 12 user (role), 13 cache, 14 log, 15 statistics.
prompt A named command "ds.login.solution.project.entity.command" is found by name below the solutions area;
prompt "*" as ds or login takes the nearest data source reference above the command and the data source's
prompt default login. Rights: each object points (ref_acl) at the object whose grants (table acl) apply;
prompt the letters are R read, W write, P see permissions, X execute, D delete/clear, A change permissions.
prompt A caller's users are the roles the service found him in (AddUserCredits); they are kept per session.
prompt PRIVILEGES and MODE are reserved words in Oracle: that table and column are quoted.

create or replace procedure mb_ddl(p_text varchar2) is
	-- Runs a create statement; an object that already exists (ORA-00955) is kept, so a second run of the
	-- script keeps the tables, their rows and the sequences.
	begin
		execute immediate p_text;
	exception
		when others then
			if sqlcode <> -955 then
				raise;
			end if;
	end;

begin
	mb_ddl('create table objects (
	id_object number(10) not null primary key,
	parent number(10) null references objects (id_object),
	name varchar2(255) not null,
	note varchar2(1000) null,
	type number(10) not null,
	url varchar2(800) null,
	is_audit char(1) default ''0'' not null,
	is_stat char(1) default ''0'' not null,
	ref_acl number(10) null,
	ref_object number(10) null
)');
	mb_ddl('create index objects_parent on objects (parent, type, name)');
	mb_ddl('create sequence objects_seq start with 100');

	mb_ddl('create table "PRIVILEGES" (
	priv char(1) not null primary key,
	ord number(10) not null,
	note varchar2(100) not null
)');

	mb_ddl('create table acl (
	id_acl number(10) not null,
	id_user number(10) not null,
	priv char(1) not null,
	primary key (id_acl, id_user, priv)
)');

	mb_ddl('create table datasource (
	ref_object number(10) not null primary key,
	provider varchar2(255) null,
	connection varchar2(2000) null,
	default_login varchar2(1000) null,
	overridable_keys varchar2(1000) null,
	impersonate char(1) default ''N'' not null,
	min_timeout number(10) default -1 not null,
	max_timeout number(10) default 0 not null,
	min_access_timeout number(10) default -1 not null,
	max_access_timeout number(10) default 0 not null,
	min_lifetime number(10) default -1 not null,
	max_lifetime number(10) default 0 not null,
	min_records_per_call number(10) default -1 not null,
	max_records_per_call number(10) default 0 not null,
	max_records number(10) default 0 not null,
	min_reader_timeout number(10) default -1 not null,
	max_reader_timeout number(10) default 0 not null
)');

	mb_ddl('create table commands (
	ref_object number(10) not null primary key,
	type varchar2(30) default ''StoredProcedure'' not null,
	text varchar2(4000) null,
	mapping varchar2(4000) null,
	start_record number(10) default 0 not null,
	max_records number(10) default 0 not null,
	cache char(1) null,
	cache_in_memory char(1) default ''Y'' not null,
	cache_lifetime number(10) default 0 not null,
	cache_max_results number(10) default 1 not null,
	cache_max_rows number(10) default 0 not null,
	cache_triggers varchar2(2000) null
)');

	mb_ddl('create table parameters (
	ref_object number(10) not null primary key,
	s_name varchar2(255) null,
	type varchar2(30) default ''String'' not null,
	direction varchar2(30) default ''Input'' not null,
	default_value varchar2(4000) null,
	p_size number(10) default 0 not null,
	scale number(10) default 0 not null,
	prec number(10) default 0 not null,
	sys_value char(1) null
)');

	mb_ddl('create table sessions (
	id_session number(19) not null primary key,
	created date not null
)');
	mb_ddl('create sequence sessions_seq');

	mb_ddl('create table session_users (
	id_session number(19) not null,
	id_user number(10) not null,
	primary key (id_session, id_user)
)');

	mb_ddl('create table log (
	id_log number(19) not null primary key,
	id_request number(19) null,
	start_date date not null,
	duration number(19) null,
	usr varchar2(100) null,
	request varchar2(800) null,
	params varchar2(2500) null,
	message varchar2(500) null,
	text varchar2(1000) null,
	roles varchar2(500) null,
	state varchar2(10) null,
	records number(10) null,
	cols number(10) null,
	result varchar2(2500) null,
	cache number(10) null,
	"MODE" number(10) null
)');
	mb_ddl('create index log_date on log (start_date)');
	mb_ddl('create sequence log_seq');

	mb_ddl('create table stat (
	id_stat number(19) not null primary key,
	start_date date not null,
	request varchar2(800) null,
	duration number(19) null,
	state varchar2(10) null,
	records number(10) null,
	failed number(10) default 0 not null,
	cache number(10) default 0 not null
)');
	mb_ddl('create index stat_date on stat (start_date)');
	mb_ddl('create sequence stat_seq');
end;

prompt ---------------------------------------------------------------------------------------------------
prompt Helpers
prompt ---------------------------------------------------------------------------------------------------

create or replace function mb_part(p_text varchar2, p_index number) return varchar2 is
	-- The p_index-th (1-based) dot-separated part of p_text, null when there are fewer parts.
	v_start number := 1;
	v_pos number;
	v_index number := 1;
	begin
		while v_index < p_index loop
			v_pos := instr(p_text, '.', v_start);
			if v_pos = 0 then
				return null;
			end if;
			v_start := v_pos + 1;
			v_index := v_index + 1;
		end loop;
		v_pos := instr(p_text, '.', v_start);
		if v_pos = 0 then
			return substr(p_text, v_start);
		end if;
		return substr(p_text, v_start, v_pos - v_start);
	end;

create or replace function mb_parts(p_text varchar2) return number is
	begin
		return length(p_text) - nvl(length(replace(p_text, '.', '')), 0) + 1;
	end;

create or replace function mb_privs(p_credits number, p_acl number) return varchar2 is
	-- The caller's privilege letters on an ACL, in the order of table privileges; null for none.
	v_result varchar2(10);
	begin
		select max(case when a.priv = 'R' then 'R' end) ||
				max(case when a.priv = 'W' then 'W' end) ||
				max(case when a.priv = 'P' then 'P' end) ||
				max(case when a.priv = 'X' then 'X' end) ||
				max(case when a.priv = 'D' then 'D' end) ||
				max(case when a.priv = 'A' then 'A' end)
			into v_result
			from acl a join session_users s on s.id_user = a.id_user
			where a.id_acl = p_acl and s.id_session = p_credits;
		return v_result;
	end;

create or replace function mb_can(p_credits number, p_object number, p_priv char) return char is
	-- '1' when the caller holds the privilege on the object, else '0'.
	v_acl number;
	begin
		select max(ref_acl) into v_acl from objects where id_object = p_object;
		if v_acl is null or nvl(instr(mb_privs(p_credits, v_acl), p_priv), 0) = 0 then
			return '0';
		end if;
		return '1';
	end;

create or replace procedure mb_check(p_credits number, p_object number, p_priv char) is
	begin
		if mb_can(p_credits, p_object, p_priv) = '0' then
			raise_application_error(-20001, 'Insufficient privileges.');
		end if;
	end;

create or replace function mb_find(p_path varchar2, p_level number) return number is
	-- The object a path "ds.login.solution[.project[.entity[.command]]]" names at p_level (2 solution,
	-- 3 project, 4 entity, 5 command); the path must have exactly p_level + 1 parts.
	v_id number;
	v_level number := 2;
	begin
		if p_path is null or p_level < 2 or p_level > 5 or mb_parts(p_path) <> p_level + 1 then
			return null;
		end if;
		select min(o.id_object) into v_id
			from objects o join objects r on r.id_object = o.parent
			where r.type = 0 and o.type = 3 and o.name = mb_part(p_path, 3);
		while v_id is not null and v_level < p_level loop
			v_level := v_level + 1;
			select min(id_object) into v_id from objects
				where parent = v_id and name = mb_part(p_path, v_level + 1)
					and type = case v_level when 3 then 6 when 4 then 7 else 8 end;
		end loop;
		return v_id;
	end;

create or replace function mb_find_command(p_request varchar2) return number is
	-- The command a request string names; an entity whose url is set stands for the entity it names.
	v_id number;
	v_url varchar2(800);
	begin
		v_id := mb_find(p_request, 5);
		if v_id is null and mb_parts(p_request) = 6 then
			select max(url) into v_url from objects
				where id_object = mb_find(substr(p_request, 1, length(p_request) - length(mb_part(p_request, 6)) - 1), 4);
			if trim(v_url) is not null then
				v_id := mb_find(trim(v_url) || '.' || mb_part(p_request, 6), 5);
			end if;
		end if;
		return v_id;
	end;

create or replace function mb_find_login(p_request varchar2) return number is
	-- The login (type 5) a request "ds.login.solution[.project[.entity]]" names: Explorer's connection test,
	-- which names no command.
	v_id number;
	begin
		select min(l.id_object) into v_id
			from objects r join objects l on l.parent = r.id_object
			where r.parent = mb_find(p_request, mb_parts(p_request) - 1) and r.type = 4 and r.name = mb_part(p_request, 1)
				and l.type = 5 and l.name = mb_part(p_request, 2);
		return v_id;
	end;

create or replace function mb_find_datasource(p_object number, p_name varchar2) return number is
	-- The nearest data source reference (type 4) at or above the object, by name unless p_name is '*'.
	v_id number;
	v_object number := p_object;
	begin
		while v_object is not null loop
			select min(id_object) into v_id from objects
				where parent = v_object and type = 4 and (p_name = '*' or name = p_name);
			if v_id is not null then
				return v_id;
			end if;
			select max(parent) into v_object from objects where id_object = v_object;
		end loop;
		return null;
	end;

create or replace procedure mb_def_command(p_entity number, p_name varchar2, p_type varchar2, p_text varchar2) is
	-- Rows of the metabase itself: a command (type 8) under an entity, and (mb_def_param) a parameter
	-- (type 9) of the command added last.
	v_id number;
	begin
		select objects_seq.nextval into v_id from dual;
		insert into objects (id_object, parent, name, type, ref_acl) select v_id, p_entity, p_name, 8, ref_acl from objects where id_object = p_entity;
		insert into commands (ref_object, type, text) values (v_id, p_type, p_text);
	end;

create or replace procedure mb_def_param(p_name varchar2, p_s_name varchar2, p_type varchar2, p_direction varchar2, p_sys_value char, p_default varchar2) is
	v_command number;
	v_id number;
	begin
		select max(id_object) into v_command from objects where type = 8;
		select objects_seq.nextval into v_id from dual;
		insert into objects (id_object, parent, name, type, ref_acl) select v_id, v_command, p_name, 9, ref_acl from objects where id_object = v_command;
		insert into parameters (ref_object, s_name, type, direction, sys_value, default_value) values (v_id, p_s_name, p_type, p_direction, p_sys_value, p_default);
	end;

prompt ---------------------------------------------------------------------------------------------------
prompt Commands of the service (profile ProviderProfiles/Profile[@Name='Oracle'] in ObnoLia.exe.config)
prompt ---------------------------------------------------------------------------------------------------

create or replace procedure mb_get_roles(p_cursor out sys_refcursor) is
	begin
		open p_cursor for select name from objects where type = 12 order by name;
	end;

create or replace procedure mb_add_user_credits(p_id_session number, p_user_credits varchar2, p_result out number) is
	-- Opens a session (p_id_session null) or adds to one; p_user_credits holds role names, each ended by ';'.
	v_rest varchar2(2000) := p_user_credits;
	v_pos number;
	begin
		if p_id_session is null then
			select sessions_seq.nextval into p_result from dual;
			insert into sessions (id_session, created) values (p_result, sysdate);
		else
			p_result := p_id_session;
		end if;
		while length(v_rest) > 0 loop
			v_pos := instr(v_rest, ';');
			if v_pos = 0 then
				v_pos := length(v_rest) + 1;
			end if;
			insert into session_users (id_session, id_user)
				select p_result, o.id_object from objects o
					where o.type = 12 and o.name = substr(v_rest, 1, v_pos - 1)
						and not exists (select 1 from session_users s where s.id_session = p_result and s.id_user = o.id_object);
			v_rest := substr(v_rest, v_pos + 1);
		end loop;
	end;

create or replace procedure mb_remove_user_credits(p_id_session number) is
	begin
		delete from session_users where id_session = p_id_session;
		delete from sessions where id_session = p_id_session;
	end;

create or replace procedure mb_check_access(p_param_string varchar2, p_id_credits number, p_result out varchar2) is
	begin
		p_result := mb_can(p_id_credits, nvl(mb_find_command(p_param_string), mb_find_login(p_param_string)), 'X');
	end;

create or replace procedure mb_get_command(p_id_credits number, p_param_string varchar2,
	p_provider out varchar2, p_connection out varchar2, p_user_keys out varchar2, p_mapping out varchar2,
	p_command_text out varchar2, p_command_type out varchar2, p_audit out varchar2, p_stat out varchar2,
	p_impersonate out varchar2, p_cache out varchar2, p_cache_in_memory out varchar2,
	p_min_lifetime out number, p_max_lifetime out number, p_min_access_timeout out number, p_max_access_timeout out number,
	p_min_timeout out number, p_max_timeout out number, p_min_records_per_call out number, p_max_records_per_call out number,
	p_max_records out number, p_min_reader_timeout out number, p_max_reader_timeout out number, p_start_record out number,
	p_cache_lifetime out number, p_max_cached_results out number, p_max_cached_rows out number, p_cache_triggers out varchar2,
	p_cursor out sys_refcursor) is
	-- The definition of a named command for a session: outs describe where and how it runs, rows its parameters.
	-- A command whose url names another command runs that command's definition under its own rights. A login's
	-- name opens its data source with no command. Audit and statistics are on ('Y') when the flag ('1') is set
	-- on the command, an object above it or one of the caller's users.
	v_command number;
	v_definition number;
	v_ref number;
	v_datasource number;
	v_login varchar2(1000);
	v_url varchar2(800);
	v_object number;
	begin
		v_command := nvl(mb_find_command(p_param_string), mb_find_login(p_param_string));
		if mb_can(p_id_credits, v_command, 'X') = '1' then
			v_definition := v_command;
			select max(url) into v_url from objects where id_object = v_command;
			if trim(v_url) is not null then
				v_definition := nvl(mb_find(trim(v_url), 5), v_command);
			end if;
			v_ref := mb_find_datasource(v_definition, mb_part(p_param_string, 1));
			select max(ref_object) into v_datasource from objects where id_object = v_ref;
			if mb_part(p_param_string, 2) = '*' then
				select max(default_login) into v_login from datasource where ref_object = v_datasource;
			else
				select min(url) into v_login from objects where parent = v_ref and type = 5 and name = mb_part(p_param_string, 2);
			end if;
			for d in (select * from datasource where ref_object = v_datasource) loop
				p_provider := d.provider;
				p_connection := case when v_login is null then d.connection else d.connection || ';' || v_login end;
				p_user_keys := d.overridable_keys;
				p_impersonate := d.impersonate;
				p_min_lifetime := nullif(d.min_lifetime, -1);
				p_max_lifetime := nullif(d.max_lifetime, 0);
				p_min_access_timeout := nullif(d.min_access_timeout, -1);
				p_max_access_timeout := nullif(d.max_access_timeout, 0);
				p_min_timeout := nullif(d.min_timeout, -1);
				p_max_timeout := nullif(d.max_timeout, 0);
				p_min_records_per_call := nullif(d.min_records_per_call, -1);
				p_max_records_per_call := nullif(d.max_records_per_call, 0);
				p_min_reader_timeout := nullif(d.min_reader_timeout, -1);
				p_max_reader_timeout := nullif(d.max_reader_timeout, 0);
				p_max_records := nullif(d.max_records, 0);
			end loop;
			for c in (select * from commands where ref_object = v_definition) loop
				p_mapping := c.mapping;
				p_command_text := c.text;
				p_command_type := c.type;
				p_cache := c.cache;
				p_cache_in_memory := c.cache_in_memory;
				p_start_record := c.start_record;
				p_max_records := nvl(nullif(c.max_records, 0), p_max_records);
				p_cache_lifetime := c.cache_lifetime;
				p_max_cached_results := c.cache_max_results;
				p_max_cached_rows := c.cache_max_rows;
				p_cache_triggers := replace(c.cache_triggers, chr(10), ';');
			end loop;
			select case when o.is_audit = '1' or exists (select 1 from session_users s join objects u on u.id_object = s.id_user
						where s.id_session = p_id_credits and u.is_audit = '1') then 'Y' else 'N' end,
					case when o.is_stat = '1' or exists (select 1 from session_users s join objects u on u.id_object = s.id_user
						where s.id_session = p_id_credits and u.is_stat = '1') then 'Y' else 'N' end,
					o.parent
				into p_audit, p_stat, v_object
				from objects o where o.id_object = v_command;
			while v_object is not null loop
				select case when is_audit = '1' then 'Y' else p_audit end, case when is_stat = '1' then 'Y' else p_stat end, parent
					into p_audit, p_stat, v_object
					from objects where id_object = v_object;
			end loop;
		end if;
		open p_cursor for
			select p.s_name, o.name, p.type as param_type, p.direction, p.default_value, p.p_size as param_size, p.scale, p.prec,
					p.sys_value, case when o.is_audit = '1' then 'Y' else 'N' end as is_audit,
					case when instr(mb_privs(p_id_credits, o.ref_acl), 'X') > 0 then 'Y' else 'N' end as acl
				from objects o join parameters p on p.ref_object = o.id_object
				where o.parent = v_definition and o.type = 9
				order by o.id_object;
	end;

create or replace procedure mb_log(p_id number, p_start_date date, p_time number, p_usr varchar2, p_request varchar2,
	p_params varchar2, p_message varchar2, p_text varchar2, p_roles varchar2, p_state varchar2,
	p_records number, p_columns number, p_result varchar2, p_cache number, p_mode number) is
	-- p_mode 1: statistics record, 0: log record, 2: both.
	begin
		if p_mode = 1 or p_mode = 2 then
			insert into stat (id_stat, start_date, request, duration, state, records, failed, cache)
				values (stat_seq.nextval, p_start_date, p_request, p_time, p_state, p_records,
					case when p_message is null then 0 else 1 end, nvl(p_cache, 0));
		end if;
		if p_mode = 0 or p_mode = 2 then
			insert into log (id_log, id_request, start_date, duration, usr, request, params, message, text, roles, state, records, cols, result, cache, "MODE")
				values (log_seq.nextval, p_id, p_start_date, p_time, p_usr, p_request, p_params, p_message, p_text, p_roles, p_state, p_records, p_columns, p_result, p_cache, p_mode);
		end if;
	end;

prompt ---------------------------------------------------------------------------------------------------
prompt Commands Explorer sends on "*.*.obnolia" (solution obnolia, project metabase); p_credits is the system
prompt value "credits" of the caller's session. Reads leave out what the caller may not read (R, P for the
prompt permissions); changes without the right fail with "Insufficient privileges.".
prompt ---------------------------------------------------------------------------------------------------

create or replace procedure mb_object_list(p_credits number, p_object number, p_cursor out sys_refcursor) is
	v_log char(1) := mb_can(p_credits, 7, 'W');
	v_stat char(1) := mb_can(p_credits, 8, 'W');
	v_cache char(1) := mb_can(p_credits, 6, 'W');
	begin
		open p_cursor for
			select o.id_object, o.name, o.note, o.type, o.url, o.is_audit, o.is_stat, mb_privs(p_credits, o.ref_acl) as priv_str,
					v_log as log_access, v_stat as stat_access, v_cache as cache_access, o.ref_acl, o.ref_object, c.mapping
				from objects o left join commands c on c.ref_object = o.id_object
				where (o.parent = p_object or (p_object is null and o.parent is null)) and o.type <> 12
					and length(mb_privs(p_credits, o.ref_acl)) > 0
				order by o.type, o.name;
	end;

create or replace procedure mb_object_info(p_credits number, p_object number, p_cursor out sys_refcursor) is
	begin
		open p_cursor for
			select o.id_object, o.name, o.note, o.type, o.url, o.is_audit, o.is_stat, mb_privs(p_credits, o.ref_acl) as priv_str,
					mb_can(p_credits, 7, 'W') as log_access, mb_can(p_credits, 8, 'W') as stat_access, mb_can(p_credits, 6, 'W') as cache_access,
					o.ref_acl, o.ref_object
				from objects o where o.id_object = p_object and mb_can(p_credits, o.id_object, 'R') = '1';
	end;

create or replace procedure mb_object_privs(p_credits number, p_object number, p_cursor out sys_refcursor) is
	-- Every user with every privilege; priv is the ACL's id where the user holds the privilege.
	begin
		open p_cursor for
			select u.id_object as id_user, u.name, u.note, p.priv as priv_name, p.note as priv_note, a.id_acl as priv
				from objects o
					cross join objects u
					cross join "PRIVILEGES" p
					left join acl a on a.id_acl = o.ref_acl and a.id_user = u.id_object and a.priv = p.priv
				where o.id_object = p_object and u.type = 12 and mb_can(p_credits, o.id_object, 'P') = '1'
				order by u.name, u.id_object, p.ord;
	end;

create or replace procedure mb_object_acl(p_credits number, p_object number, p_acl varchar2, p_result out varchar2) is
	-- p_acl: "id_user;PRIVS|id_user;PRIVS"; the object gets its own ACL. p_result: the caller's new privileges.
	v_rest varchar2(4000) := p_acl;
	v_item varchar2(4000);
	v_pos number;
	begin
		mb_check(p_credits, p_object, 'A');
		delete from acl where id_acl = p_object;
		update objects set ref_acl = p_object where id_object = p_object;
		while length(v_rest) > 0 loop
			v_pos := instr(v_rest, '|');
			if v_pos = 0 then
				v_pos := length(v_rest) + 1;
			end if;
			v_item := substr(v_rest, 1, v_pos - 1);
			v_rest := substr(v_rest, v_pos + 1);
			v_pos := instr(v_item, ';');
			if v_pos > 1 then
				insert into acl (id_acl, id_user, priv)
					select p_object, u.id_object, p.priv from objects u cross join "PRIVILEGES" p
						where u.id_object = to_number(substr(v_item, 1, v_pos - 1)) and u.type = 12
							and instr(substr(v_item, v_pos + 1), p.priv) > 0
							and not exists (select 1 from acl a where a.id_acl = p_object and a.id_user = u.id_object and a.priv = p.priv);
			end if;
		end loop;
		p_result := mb_privs(p_credits, p_object);
	end;

create or replace procedure mb_object_insert(p_credits number, p_parent number, p_ref_object number, p_name varchar2, p_note varchar2,
	p_url varchar2, p_audit char, p_stat char, p_result out number) is
	-- The new object's type follows from its parent (a data source reference when p_ref_object is given).
	v_type number;
	begin
		mb_check(p_credits, p_parent, 'W');
		select max(case when p_ref_object is not null then 4 when type = 0 then 3 when type = 3 then 6 when type = 6 then 7
				when type = 4 then 5 end)
			into v_type from objects where id_object = p_parent;
		if v_type is null then
			raise_application_error(-20002, 'This object can not be added here.');
		end if;
		select objects_seq.nextval into p_result from dual;
		insert into objects (id_object, parent, name, note, type, url, is_audit, is_stat, ref_acl, ref_object)
			select p_result, p_parent, p_name, p_note, v_type, p_url, nvl(p_audit, '0'), nvl(p_stat, '0'), ref_acl, p_ref_object
				from objects where id_object = p_parent;
	end;

create or replace procedure mb_object_update(p_credits number, p_object number, p_name varchar2, p_note varchar2,
	p_url varchar2, p_audit char, p_stat char) is
	-- The audit and statistics flags change only for a caller who may write the log / statistics objects.
	v_log char(1) := mb_can(p_credits, 7, 'W');
	v_stat char(1) := mb_can(p_credits, 8, 'W');
	begin
		mb_check(p_credits, p_object, 'W');
		update objects set name = p_name, note = p_note, url = p_url,
				is_audit = case when v_log = '1' then nvl(p_audit, '0') else is_audit end,
				is_stat = case when v_stat = '1' then nvl(p_stat, '0') else is_stat end
			where id_object = p_object;
	end;

create or replace procedure mb_command_info(p_credits number, p_command number, p_cursor out sys_refcursor) is
	begin
		open p_cursor for
			select o.id_object, o.name, o.note, o.url, o.is_audit, o.is_stat, mb_privs(p_credits, o.ref_acl) as priv_str,
					mb_can(p_credits, 7, 'W') as log_access, mb_can(p_credits, 8, 'W') as stat_access, mb_can(p_credits, 6, 'W') as cache_access,
					o.ref_acl, o.ref_object, c.type, c.text, c.mapping, c.start_record, c.max_records, c.cache, c.cache_in_memory,
					c.cache_lifetime, c.cache_max_results, c.cache_max_rows, c.cache_triggers
				from objects o join commands c on c.ref_object = o.id_object
				where o.id_object = p_command and mb_can(p_credits, o.id_object, 'R') = '1';
	end;

create or replace procedure mb_command_update(p_credits number, p_command number, p_name varchar2, p_note varchar2, p_url varchar2,
	p_audit char, p_stat char, p_type varchar2, p_text varchar2, p_mapping varchar2, p_start_record number,
	p_max_records number, p_cached char, p_cache_in_memory char, p_cache_lifetime number, p_max_cached_results number,
	p_max_cached_rows number, p_cache_triggers varchar2) is
	begin
		mb_object_update(p_credits, p_command, p_name, p_note, p_url, p_audit, p_stat);
		update commands set type = nvl(p_type, 'StoredProcedure'), text = p_text, mapping = p_mapping,
				start_record = nvl(p_start_record, 0), max_records = nvl(p_max_records, 0), cache = p_cached,
				cache_in_memory = nvl(p_cache_in_memory, 'Y'), cache_lifetime = nvl(p_cache_lifetime, 0),
				cache_max_results = nvl(p_max_cached_results, 1), cache_max_rows = nvl(p_max_cached_rows, 0),
				cache_triggers = p_cache_triggers
			where ref_object = p_command;
	end;

create or replace procedure mb_command_insert(p_credits number, p_parent number, p_name varchar2, p_note varchar2, p_url varchar2,
	p_audit char, p_stat char, p_type varchar2, p_text varchar2, p_mapping varchar2, p_start_record number,
	p_max_records number, p_cached char, p_cache_in_memory char, p_cache_lifetime number, p_max_cached_results number,
	p_max_cached_rows number, p_cache_triggers varchar2, p_result out number) is
	v_count number;
	begin
		mb_check(p_credits, p_parent, 'W');
		select count(*) into v_count from objects where id_object = p_parent and type = 7;
		if v_count = 0 then
			raise_application_error(-20002, 'A command is added to an entity.');
		end if;
		select objects_seq.nextval into p_result from dual;
		insert into objects (id_object, parent, name, note, type, url, is_audit, is_stat, ref_acl)
			select p_result, p_parent, p_name, p_note, 8, p_url, nvl(p_audit, '0'), nvl(p_stat, '0'), ref_acl from objects where id_object = p_parent;
		insert into commands (ref_object, type, text, mapping, start_record, max_records, cache, cache_in_memory, cache_lifetime,
				cache_max_results, cache_max_rows, cache_triggers)
			values (p_result, nvl(p_type, 'StoredProcedure'), p_text, p_mapping, nvl(p_start_record, 0), nvl(p_max_records, 0),
				p_cached, nvl(p_cache_in_memory, 'Y'), nvl(p_cache_lifetime, 0), nvl(p_max_cached_results, 1),
				nvl(p_max_cached_rows, 0), p_cache_triggers);
	end;

create or replace procedure mb_parameter_list(p_credits number, p_command number, p_cursor out sys_refcursor) is
	begin
		open p_cursor for
			select o.id_object, o.name, o.note, o.url, o.is_audit, o.is_stat, mb_privs(p_credits, o.ref_acl) as priv_str,
					mb_can(p_credits, 7, 'W') as log_access, o.ref_acl, o.ref_object,
					p.s_name, p.type, p.direction, p.default_value, p.p_size, p.scale, p.prec, p.sys_value
				from objects o join parameters p on p.ref_object = o.id_object
				where o.parent = p_command and o.type = 9 and mb_can(p_credits, p_command, 'R') = '1'
				order by o.id_object;
	end;

create or replace procedure mb_parameter_info(p_credits number, p_parameter number, p_cursor out sys_refcursor) is
	begin
		open p_cursor for
			select o.id_object, o.name, o.note, o.url, o.is_audit, mb_privs(p_credits, o.ref_acl) as priv_str,
					mb_can(p_credits, 7, 'W') as log_access, o.ref_acl, o.ref_object,
					p.s_name, p.type, p.direction, p.default_value, p.p_size, p.scale, p.prec, p.sys_value
				from objects o join parameters p on p.ref_object = o.id_object
				where o.id_object = p_parameter and mb_can(p_credits, o.id_object, 'R') = '1';
	end;

create or replace procedure mb_parameter_update(p_credits number, p_parameter number, p_name varchar2, p_note varchar2, p_audit char,
	p_default_value varchar2, p_s_name varchar2, p_type varchar2, p_direction varchar2, p_size number, p_scale number,
	p_prec number, p_sys_value char) is
	v_url varchar2(800);
	begin
		select max(url) into v_url from objects where id_object = p_parameter;
		mb_object_update(p_credits, p_parameter, p_name, p_note, v_url, p_audit, null);
		update parameters set default_value = p_default_value, s_name = p_s_name, type = nvl(p_type, 'String'),
				direction = nvl(p_direction, 'Input'), p_size = nvl(mb_parameter_update.p_size, 0), scale = nvl(p_scale, 0),
				prec = nvl(p_prec, 0), sys_value = p_sys_value
			where ref_object = p_parameter;
	end;

create or replace procedure mb_parameter_insert(p_credits number, p_parent number, p_name varchar2, p_note varchar2, p_audit char,
	p_default_value varchar2, p_s_name varchar2, p_type varchar2, p_direction varchar2, p_size number, p_scale number,
	p_prec number, p_sys_value char, p_result out number) is
	v_count number;
	begin
		mb_check(p_credits, p_parent, 'W');
		select count(*) into v_count from objects where id_object = p_parent and type = 8;
		if v_count = 0 then
			raise_application_error(-20002, 'A parameter is added to a command.');
		end if;
		select objects_seq.nextval into p_result from dual;
		insert into objects (id_object, parent, name, note, type, is_audit, ref_acl)
			select p_result, p_parent, p_name, p_note, 9, nvl(p_audit, '0'), ref_acl from objects where id_object = p_parent;
		insert into parameters (ref_object, s_name, type, direction, default_value, p_size, scale, prec, sys_value)
			values (p_result, p_s_name, nvl(p_type, 'String'), nvl(p_direction, 'Input'), p_default_value, nvl(p_size, 0),
				nvl(p_scale, 0), nvl(p_prec, 0), p_sys_value);
	end;

create or replace procedure mb_datasource_info(p_credits number, p_datasource number, p_cursor out sys_refcursor) is
	begin
		open p_cursor for
			select o.id_object, o.name, o.note, o.type, o.url, o.is_audit, o.is_stat, mb_privs(p_credits, o.ref_acl) as priv_str,
					mb_can(p_credits, 7, 'W') as log_access, mb_can(p_credits, 8, 'W') as stat_access, o.ref_acl, o.ref_object,
					d.provider, d.connection, d.default_login, d.overridable_keys, d.impersonate, d.min_timeout, d.max_timeout,
					d.min_access_timeout, d.max_access_timeout, d.min_lifetime, d.max_lifetime, d.min_records_per_call,
					d.max_records_per_call, d.max_records, d.min_reader_timeout, d.max_reader_timeout
				from objects o join datasource d on d.ref_object = o.id_object
				where o.id_object = p_datasource and mb_can(p_credits, o.id_object, 'R') = '1';
	end;

create or replace procedure mb_datasource_update(p_credits number, p_datasource number, p_name varchar2, p_note varchar2, p_url varchar2,
	p_audit char, p_stat char, p_connection varchar2, p_provider varchar2, p_user_keys varchar2,
	p_login varchar2, p_impersonate char, p_min_timeout number, p_max_timeout number, p_min_access_timeout number,
	p_max_access_timeout number, p_min_lifetime number, p_max_lifetime number, p_min_records_per_call number, p_max_records_per_call number,
	p_max_records number, p_min_reader_timeout number, p_max_reader_timeout number) is
	begin
		mb_object_update(p_credits, p_datasource, p_name, p_note, p_url, p_audit, p_stat);
		update datasource set connection = p_connection, provider = p_provider, overridable_keys = p_user_keys, default_login = p_login,
				impersonate = nvl(p_impersonate, 'N'), min_timeout = nvl(p_min_timeout, -1), max_timeout = nvl(p_max_timeout, 0),
				min_access_timeout = nvl(p_min_access_timeout, -1), max_access_timeout = nvl(p_max_access_timeout, 0),
				min_lifetime = nvl(p_min_lifetime, -1), max_lifetime = nvl(p_max_lifetime, 0),
				min_records_per_call = nvl(p_min_records_per_call, -1), max_records_per_call = nvl(p_max_records_per_call, 0),
				max_records = nvl(p_max_records, 0), min_reader_timeout = nvl(p_min_reader_timeout, -1),
				max_reader_timeout = nvl(p_max_reader_timeout, 0)
			where ref_object = p_datasource;
	end;

create or replace procedure mb_datasource_insert(p_credits number, p_parent number, p_name varchar2, p_note varchar2, p_url varchar2,
	p_audit char, p_stat char, p_connection varchar2, p_provider varchar2, p_user_keys varchar2,
	p_login varchar2, p_impersonate char, p_min_timeout number, p_max_timeout number, p_min_access_timeout number,
	p_max_access_timeout number, p_min_lifetime number, p_max_lifetime number, p_min_records_per_call number, p_max_records_per_call number,
	p_max_records number, p_min_reader_timeout number, p_max_reader_timeout number, p_result out number) is
	-- Without a parent the data source goes to the data sources area.
	v_parent number := p_parent;
	v_count number;
	begin
		if v_parent is null then
			select min(id_object) into v_parent from objects where type = 1;
		end if;
		mb_check(p_credits, v_parent, 'W');
		select count(*) into v_count from objects where id_object = v_parent and type = 1;
		if v_count = 0 then
			raise_application_error(-20002, 'A data source is added to the data sources.');
		end if;
		select objects_seq.nextval into p_result from dual;
		insert into objects (id_object, parent, name, note, type, url, is_audit, is_stat, ref_acl)
			select p_result, v_parent, p_name, p_note, 2, p_url, nvl(p_audit, '0'), nvl(p_stat, '0'), ref_acl from objects where id_object = v_parent;
		insert into datasource (ref_object) values (p_result);
		update datasource set connection = p_connection, provider = p_provider, overridable_keys = p_user_keys, default_login = p_login,
				impersonate = nvl(p_impersonate, 'N'), min_timeout = nvl(p_min_timeout, -1), max_timeout = nvl(p_max_timeout, 0),
				min_access_timeout = nvl(p_min_access_timeout, -1), max_access_timeout = nvl(p_max_access_timeout, 0),
				min_lifetime = nvl(p_min_lifetime, -1), max_lifetime = nvl(p_max_lifetime, 0),
				min_records_per_call = nvl(p_min_records_per_call, -1), max_records_per_call = nvl(p_max_records_per_call, 0),
				max_records = nvl(p_max_records, 0), min_reader_timeout = nvl(p_min_reader_timeout, -1),
				max_reader_timeout = nvl(p_max_reader_timeout, 0)
			where ref_object = p_result;
	end;

create or replace procedure mb_user_list(p_credits number, p_cursor out sys_refcursor) is
	begin
		open p_cursor for
			select o.id_object, o.name, o.note, o.type, o.url, o.is_audit, o.is_stat, mb_privs(p_credits, o.ref_acl) as priv_str,
					mb_can(p_credits, 7, 'W') as log_access, mb_can(p_credits, 8, 'W') as stat_access, mb_can(p_credits, 6, 'W') as cache_access,
					o.ref_acl, o.ref_object
				from objects o
				where o.type = 12 and length(mb_privs(p_credits, o.ref_acl)) > 0
				order by o.name;
	end;

create or replace procedure mb_user_info(p_credits number, p_user number, p_cursor out sys_refcursor) is
	begin
		open p_cursor for
			select o.id_object, o.name, o.note, o.type, o.url, o.is_audit, o.is_stat, mb_privs(p_credits, o.ref_acl) as priv_str,
					mb_can(p_credits, 7, 'W') as log_access, mb_can(p_credits, 8, 'W') as stat_access, o.ref_acl, o.ref_object
				from objects o where o.id_object = p_user and o.type = 12 and mb_can(p_credits, o.id_object, 'R') = '1';
	end;

create or replace procedure mb_user_update(p_credits number, p_user number, p_name varchar2, p_note varchar2, p_audit char, p_stat char) is
	v_url varchar2(800);
	begin
		select max(url) into v_url from objects where id_object = p_user;
		mb_object_update(p_credits, p_user, p_name, p_note, v_url, p_audit, p_stat);
	end;

create or replace procedure mb_user_insert(p_credits number, p_name varchar2, p_note varchar2, p_audit char, p_stat char, p_result out number) is
	-- Users go to the roles area.
	v_parent number;
	begin
		select min(id_object) into v_parent from objects where type = 10;
		mb_check(p_credits, v_parent, 'W');
		select objects_seq.nextval into p_result from dual;
		insert into objects (id_object, parent, name, note, type, is_audit, is_stat, ref_acl)
			select p_result, v_parent, p_name, p_note, 12, nvl(p_audit, '0'), nvl(p_stat, '0'), ref_acl from objects where id_object = v_parent;
	end;

create or replace procedure mb_log_stat(p_credits number, p_start date, p_end date, p_user varchar2, p_request varchar2, p_cursor out sys_refcursor) is
	-- Audited requests per user and request between two days (patterns with % and _).
	begin
		open p_cursor for
			select usr as "user", request, count(*) as count,
					sum(case when state like '%C%' then 1 else 0 end) as canceled,
					sum(case when message is null then 0 else 1 end) as errors,
					sum(duration) as duration, min(start_date) as first_date, max(start_date) as last_date
				from log
				where start_date >= p_start and start_date < p_end + 1
					and (usr like nvl(p_user, '%') or (usr is null and nvl(p_user, '%') = '%'))
					and (request like nvl(p_request, '%') or (request is null and nvl(p_request, '%') = '%'))
					and mb_can(p_credits, 7, 'R') = '1'
				group by usr, request
				order by usr, request;
	end;

create or replace procedure mb_stat_list(p_credits number, p_start date, p_end date, p_request varchar2, p_cursor out sys_refcursor) is
	-- Statistics per request between two days.
	begin
		open p_cursor for
			select request, count(*) as count, sum(failed) as failed,
					sum(case when state like '%C%' then 1 else 0 end) as canceled, sum(cache) as cached,
					sum(duration) as duration, min(duration) as min_duration, max(duration) as max_duration
				from stat
				where start_date >= p_start and start_date < p_end + 1
					and (request like nvl(p_request, '%') or (request is null and nvl(p_request, '%') = '%'))
					and mb_can(p_credits, 8, 'R') = '1'
				group by request
				order by request;
	end;

create or replace procedure mb_stat_clear(p_credits number, p_start date, p_end date, p_request varchar2) is
	begin
		mb_check(p_credits, 8, 'D');
		delete from stat
			where start_date >= p_start and start_date < p_end + 1
				and (request like nvl(p_request, '%') or (request is null and nvl(p_request, '%') = '%'));
	end;

prompt ---------------------------------------------------------------------------------------------------
prompt Rows (only into a new metabase). The sample solution of the stand-in (obnolia_sample) is left out.
prompt ---------------------------------------------------------------------------------------------------

declare
	v_count number;
begin
	select count(*) into v_count from "PRIVILEGES";
	if v_count > 0 then
		return;
	end if;
	insert into "PRIVILEGES" (priv, ord, note) values ('R', 1, 'Read');
	insert into "PRIVILEGES" (priv, ord, note) values ('W', 2, 'Write');
	insert into "PRIVILEGES" (priv, ord, note) values ('P', 3, 'Permissions');
	insert into "PRIVILEGES" (priv, ord, note) values ('X', 4, 'Execute');
	insert into "PRIVILEGES" (priv, ord, note) values ('D', 5, 'Delete');
	insert into "PRIVILEGES" (priv, ord, note) values ('A', 6, 'Administer');

	-- Areas, the metabase as data source (ref_object 2, which the wizard updates), the service's objects.
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (1, null, 'Data Sources', null, 1, 1, null);
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (2, 1, 'Metabase', 'The metabase itself', 2, 1, null);
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (3, null, 'Solutions', null, 0, 3, null);
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (4, null, 'Roles', null, 10, 4, null);
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (5, null, 'Service', null, 11, 5, null);
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (6, 5, 'Cache', null, 13, 5, null);
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (7, 5, 'Log', null, 14, 5, null);
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (8, 5, 'Statistics', null, 15, 5, null);

	-- Users are roles: the service gives a caller those its profile finds him in (Map/Role, Windows groups).
	insert into objects (id_object, parent, name, note, type, ref_acl) values (10, 4, 'Everyone', null, 12, 4);
	insert into objects (id_object, parent, name, note, type, ref_acl) values (11, 4, 'Anonymous', null, 12, 4);
	insert into objects (id_object, parent, name, note, type, ref_acl) values (12, 4, 'Authenticated Users', null, 12, 4);
	insert into objects (id_object, parent, name, note, type, ref_acl) values (13, 4, 'ObnoLia Users', null, 12, 4);
	insert into objects (id_object, parent, name, note, type, ref_acl) values (14, 4, 'ObnoLia Administrators', null, 12, 4);

	-- Solution obnolia, project metabase: the commands Explorer and the service's admin requests use.
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (20, 3, 'obnolia', 'The metabase', 3, 3, null);
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (21, 20, 'Metabase', null, 4, 3, 2);
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (22, 20, 'metabase', null, 6, 3, null);
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (23, 22, 'object', null, 7, 3, null);
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (24, 22, 'command', null, 7, 3, null);
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (25, 22, 'parameter', null, 7, 3, null);
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (26, 22, 'datasource', null, 7, 3, null);
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (27, 22, 'user', null, 7, 3, null);
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (28, 22, 'cache', null, 7, 3, null);
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (29, 22, 'service', null, 7, 3, null);
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (30, 22, 'log', null, 7, 3, null);
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (31, 22, 'stat', null, 7, 3, null);

	-- Administrators hold every right on the areas, users may read and execute.
	insert into acl (id_acl, id_user, priv)
		select o.id_object, 14, p.priv from objects o cross join "PRIVILEGES" p where o.id_object in (1, 3, 4, 5);
	insert into acl (id_acl, id_user, priv)
		select o.id_object, 13, p.priv from objects o cross join "PRIVILEGES" p where o.id_object in (1, 3, 4, 5) and p.priv in ('R', 'X');

	-- The wizard writes the connection and login of the metabase here.
	insert into datasource (ref_object, provider) values (2, 'System.Data.OracleClient');

	-- Parameter rows: name (client), s_name (procedure), type, direction, sys_value ('Y': system value named by
	-- the default, 'N': constant default, null: the client's value), default. A command whose procedure returns
	-- rows has the output parameter p_cursor.
	mb_def_command(23, 'list', 'StoredProcedure', 'mb_object_list');
	mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
	mb_def_param('object', 'p_object', 'Int32', 'Input', null, null);
	mb_def_param('cursor', 'p_cursor', 'Cursor', 'Output', null, null);
	mb_def_command(23, 'info', 'StoredProcedure', 'mb_object_info');
	mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
	mb_def_param('object', 'p_object', 'Int32', 'Input', null, null);
	mb_def_param('cursor', 'p_cursor', 'Cursor', 'Output', null, null);
	mb_def_command(23, 'privs', 'StoredProcedure', 'mb_object_privs');
	mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
	mb_def_param('object', 'p_object', 'Int32', 'Input', null, null);
	mb_def_param('cursor', 'p_cursor', 'Cursor', 'Output', null, null);
	mb_def_command(23, 'acl', 'StoredProcedure', 'mb_object_acl');
	mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
	mb_def_param('object', 'p_object', 'Int32', 'Input', null, null);
	mb_def_param('acl', 'p_acl', 'String', 'Input', null, null);
	mb_def_param('result', 'p_result', 'String', 'Output', null, null);
	mb_def_command(23, 'insert', 'StoredProcedure', 'mb_object_insert');
	mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
	mb_def_param('parent', 'p_parent', 'Int32', 'Input', null, null);
	mb_def_param('ref_object', 'p_ref_object', 'Int32', 'Input', null, null);
	mb_def_param('name', 'p_name', 'String', 'Input', null, null);
	mb_def_param('note', 'p_note', 'String', 'Input', null, null);
	mb_def_param('url', 'p_url', 'String', 'Input', null, null);
	mb_def_param('audit', 'p_audit', 'String', 'Input', null, null);
	mb_def_param('stat', 'p_stat', 'String', 'Input', null, null);
	mb_def_param('result', 'p_result', 'Int32', 'Output', null, null);
	mb_def_command(23, 'update', 'StoredProcedure', 'mb_object_update');
	mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
	mb_def_param('object', 'p_object', 'Int32', 'Input', null, null);
	mb_def_param('name', 'p_name', 'String', 'Input', null, null);
	mb_def_param('note', 'p_note', 'String', 'Input', null, null);
	mb_def_param('url', 'p_url', 'String', 'Input', null, null);
	mb_def_param('audit', 'p_audit', 'String', 'Input', null, null);
	mb_def_param('stat', 'p_stat', 'String', 'Input', null, null);
	mb_def_command(24, 'info', 'StoredProcedure', 'mb_command_info');
	mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
	mb_def_param('command', 'p_command', 'Int32', 'Input', null, null);
	mb_def_param('cursor', 'p_cursor', 'Cursor', 'Output', null, null);
	mb_def_command(24, 'update', 'StoredProcedure', 'mb_command_update');
	mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
	mb_def_param('command', 'p_command', 'Int32', 'Input', null, null);
	mb_def_param('name', 'p_name', 'String', 'Input', null, null);
	mb_def_param('note', 'p_note', 'String', 'Input', null, null);
	mb_def_param('url', 'p_url', 'String', 'Input', null, null);
	mb_def_param('audit', 'p_audit', 'String', 'Input', null, null);
	mb_def_param('stat', 'p_stat', 'String', 'Input', null, null);
	mb_def_param('type', 'p_type', 'String', 'Input', null, null);
	mb_def_param('text', 'p_text', 'String', 'Input', null, null);
	mb_def_param('mapping', 'p_mapping', 'String', 'Input', null, null);
	mb_def_param('start_record', 'p_start_record', 'Int32', 'Input', null, null);
	mb_def_param('max_records', 'p_max_records', 'Int32', 'Input', null, null);
	mb_def_param('cached', 'p_cached', 'String', 'Input', null, null);
	mb_def_param('cache_in_memory', 'p_cache_in_memory', 'String', 'Input', null, null);
	mb_def_param('cache_lifetime', 'p_cache_lifetime', 'Int32', 'Input', null, null);
	mb_def_param('max_cached_results', 'p_max_cached_results', 'Int32', 'Input', null, null);
	mb_def_param('max_cached_rows', 'p_max_cached_rows', 'Int32', 'Input', null, null);
	mb_def_param('cache_triggers', 'p_cache_triggers', 'String', 'Input', null, null);
	mb_def_command(24, 'insert', 'StoredProcedure', 'mb_command_insert');
	mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
	mb_def_param('parent', 'p_parent', 'Int32', 'Input', null, null);
	mb_def_param('name', 'p_name', 'String', 'Input', null, null);
	mb_def_param('note', 'p_note', 'String', 'Input', null, null);
	mb_def_param('url', 'p_url', 'String', 'Input', null, null);
	mb_def_param('audit', 'p_audit', 'String', 'Input', null, null);
	mb_def_param('stat', 'p_stat', 'String', 'Input', null, null);
	mb_def_param('type', 'p_type', 'String', 'Input', null, null);
	mb_def_param('text', 'p_text', 'String', 'Input', null, null);
	mb_def_param('mapping', 'p_mapping', 'String', 'Input', null, null);
	mb_def_param('start_record', 'p_start_record', 'Int32', 'Input', null, null);
	mb_def_param('max_records', 'p_max_records', 'Int32', 'Input', null, null);
	mb_def_param('cached', 'p_cached', 'String', 'Input', null, null);
	mb_def_param('cache_in_memory', 'p_cache_in_memory', 'String', 'Input', null, null);
	mb_def_param('cache_lifetime', 'p_cache_lifetime', 'Int32', 'Input', null, null);
	mb_def_param('max_cached_results', 'p_max_cached_results', 'Int32', 'Input', null, null);
	mb_def_param('max_cached_rows', 'p_max_cached_rows', 'Int32', 'Input', null, null);
	mb_def_param('cache_triggers', 'p_cache_triggers', 'String', 'Input', null, null);
	mb_def_param('result', 'p_result', 'Int32', 'Output', null, null);
	mb_def_command(25, 'list', 'StoredProcedure', 'mb_parameter_list');
	mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
	mb_def_param('command', 'p_command', 'Int32', 'Input', null, null);
	mb_def_param('cursor', 'p_cursor', 'Cursor', 'Output', null, null);
	mb_def_command(25, 'info', 'StoredProcedure', 'mb_parameter_info');
	mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
	mb_def_param('parameter', 'p_parameter', 'Int32', 'Input', null, null);
	mb_def_param('cursor', 'p_cursor', 'Cursor', 'Output', null, null);
	mb_def_command(25, 'update', 'StoredProcedure', 'mb_parameter_update');
	mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
	mb_def_param('parameter', 'p_parameter', 'Int32', 'Input', null, null);
	mb_def_param('name', 'p_name', 'String', 'Input', null, null);
	mb_def_param('note', 'p_note', 'String', 'Input', null, null);
	mb_def_param('audit', 'p_audit', 'String', 'Input', null, null);
	mb_def_param('default_value', 'p_default_value', 'String', 'Input', null, null);
	mb_def_param('s_name', 'p_s_name', 'String', 'Input', null, null);
	mb_def_param('type', 'p_type', 'String', 'Input', null, null);
	mb_def_param('direction', 'p_direction', 'String', 'Input', null, null);
	mb_def_param('size', 'p_size', 'Int32', 'Input', null, null);
	mb_def_param('scale', 'p_scale', 'Int32', 'Input', null, null);
	mb_def_param('prec', 'p_prec', 'Int32', 'Input', null, null);
	mb_def_param('sys_value', 'p_sys_value', 'String', 'Input', null, null);
	mb_def_command(25, 'insert', 'StoredProcedure', 'mb_parameter_insert');
	mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
	mb_def_param('parent', 'p_parent', 'Int32', 'Input', null, null);
	mb_def_param('name', 'p_name', 'String', 'Input', null, null);
	mb_def_param('note', 'p_note', 'String', 'Input', null, null);
	mb_def_param('audit', 'p_audit', 'String', 'Input', null, null);
	mb_def_param('default_value', 'p_default_value', 'String', 'Input', null, null);
	mb_def_param('s_name', 'p_s_name', 'String', 'Input', null, null);
	mb_def_param('type', 'p_type', 'String', 'Input', null, null);
	mb_def_param('direction', 'p_direction', 'String', 'Input', null, null);
	mb_def_param('size', 'p_size', 'Int32', 'Input', null, null);
	mb_def_param('scale', 'p_scale', 'Int32', 'Input', null, null);
	mb_def_param('prec', 'p_prec', 'Int32', 'Input', null, null);
	mb_def_param('sys_value', 'p_sys_value', 'String', 'Input', null, null);
	mb_def_param('result', 'p_result', 'Int32', 'Output', null, null);
	mb_def_command(26, 'info', 'StoredProcedure', 'mb_datasource_info');
	mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
	mb_def_param('datasource', 'p_datasource', 'Int32', 'Input', null, null);
	mb_def_param('cursor', 'p_cursor', 'Cursor', 'Output', null, null);
	mb_def_command(26, 'update', 'StoredProcedure', 'mb_datasource_update');
	mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
	mb_def_param('datasource', 'p_datasource', 'Int32', 'Input', null, null);
	mb_def_param('name', 'p_name', 'String', 'Input', null, null);
	mb_def_param('note', 'p_note', 'String', 'Input', null, null);
	mb_def_param('url', 'p_url', 'String', 'Input', null, null);
	mb_def_param('audit', 'p_audit', 'String', 'Input', null, null);
	mb_def_param('stat', 'p_stat', 'String', 'Input', null, null);
	mb_def_param('connection', 'p_connection', 'String', 'Input', null, null);
	mb_def_param('provider', 'p_provider', 'String', 'Input', null, null);
	mb_def_param('user_keys', 'p_user_keys', 'String', 'Input', null, null);
	mb_def_param('login', 'p_login', 'String', 'Input', null, null);
	mb_def_param('impersonate', 'p_impersonate', 'String', 'Input', null, null);
	mb_def_param('min_timeout', 'p_min_timeout', 'Int32', 'Input', null, null);
	mb_def_param('max_timeout', 'p_max_timeout', 'Int32', 'Input', null, null);
	mb_def_param('min_access_timeout', 'p_min_access_timeout', 'Int32', 'Input', null, null);
	mb_def_param('max_access_timeout', 'p_max_access_timeout', 'Int32', 'Input', null, null);
	mb_def_param('min_lifetime', 'p_min_lifetime', 'Int32', 'Input', null, null);
	mb_def_param('max_lifetime', 'p_max_lifetime', 'Int32', 'Input', null, null);
	mb_def_param('min_records_per_call', 'p_min_records_per_call', 'Int32', 'Input', null, null);
	mb_def_param('max_records_per_call', 'p_max_records_per_call', 'Int32', 'Input', null, null);
	mb_def_param('max_records', 'p_max_records', 'Int32', 'Input', null, null);
	mb_def_param('min_reader_timeout', 'p_min_reader_timeout', 'Int32', 'Input', null, null);
	mb_def_param('max_reader_timeout', 'p_max_reader_timeout', 'Int32', 'Input', null, null);
	mb_def_command(26, 'insert', 'StoredProcedure', 'mb_datasource_insert');
	mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
	mb_def_param('parent', 'p_parent', 'Int32', 'Input', null, null);
	mb_def_param('name', 'p_name', 'String', 'Input', null, null);
	mb_def_param('note', 'p_note', 'String', 'Input', null, null);
	mb_def_param('url', 'p_url', 'String', 'Input', null, null);
	mb_def_param('audit', 'p_audit', 'String', 'Input', null, null);
	mb_def_param('stat', 'p_stat', 'String', 'Input', null, null);
	mb_def_param('connection', 'p_connection', 'String', 'Input', null, null);
	mb_def_param('provider', 'p_provider', 'String', 'Input', null, null);
	mb_def_param('user_keys', 'p_user_keys', 'String', 'Input', null, null);
	mb_def_param('login', 'p_login', 'String', 'Input', null, null);
	mb_def_param('impersonate', 'p_impersonate', 'String', 'Input', null, null);
	mb_def_param('min_timeout', 'p_min_timeout', 'Int32', 'Input', null, null);
	mb_def_param('max_timeout', 'p_max_timeout', 'Int32', 'Input', null, null);
	mb_def_param('min_access_timeout', 'p_min_access_timeout', 'Int32', 'Input', null, null);
	mb_def_param('max_access_timeout', 'p_max_access_timeout', 'Int32', 'Input', null, null);
	mb_def_param('min_lifetime', 'p_min_lifetime', 'Int32', 'Input', null, null);
	mb_def_param('max_lifetime', 'p_max_lifetime', 'Int32', 'Input', null, null);
	mb_def_param('min_records_per_call', 'p_min_records_per_call', 'Int32', 'Input', null, null);
	mb_def_param('max_records_per_call', 'p_max_records_per_call', 'Int32', 'Input', null, null);
	mb_def_param('max_records', 'p_max_records', 'Int32', 'Input', null, null);
	mb_def_param('min_reader_timeout', 'p_min_reader_timeout', 'Int32', 'Input', null, null);
	mb_def_param('max_reader_timeout', 'p_max_reader_timeout', 'Int32', 'Input', null, null);
	mb_def_param('result', 'p_result', 'Int32', 'Output', null, null);
	mb_def_command(27, 'list', 'StoredProcedure', 'mb_user_list');
	mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
	mb_def_param('cursor', 'p_cursor', 'Cursor', 'Output', null, null);
	mb_def_command(27, 'info', 'StoredProcedure', 'mb_user_info');
	mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
	mb_def_param('user', 'p_user', 'Int32', 'Input', null, null);
	mb_def_param('cursor', 'p_cursor', 'Cursor', 'Output', null, null);
	mb_def_command(27, 'update', 'StoredProcedure', 'mb_user_update');
	mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
	mb_def_param('user', 'p_user', 'Int32', 'Input', null, null);
	mb_def_param('name', 'p_name', 'String', 'Input', null, null);
	mb_def_param('note', 'p_note', 'String', 'Input', null, null);
	mb_def_param('audit', 'p_audit', 'String', 'Input', null, null);
	mb_def_param('stat', 'p_stat', 'String', 'Input', null, null);
	mb_def_command(27, 'insert', 'StoredProcedure', 'mb_user_insert');
	mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
	mb_def_param('name', 'p_name', 'String', 'Input', null, null);
	mb_def_param('note', 'p_note', 'String', 'Input', null, null);
	mb_def_param('audit', 'p_audit', 'String', 'Input', null, null);
	mb_def_param('stat', 'p_stat', 'String', 'Input', null, null);
	mb_def_param('result', 'p_result', 'Int32', 'Output', null, null);
	mb_def_command(28, 'info', 'StoredProcedure', 'mb_check');
	mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
	mb_def_param('object', 'p_object', 'Int32', 'Input', 'N', '6');
	mb_def_param('priv', 'p_priv', 'String', 'Input', 'N', 'R');
	mb_def_param('stat', null, 'Object', 'Output', 'Y', 'stat');
	mb_def_command(28, 'clear', 'StoredProcedure', 'mb_check');
	mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
	mb_def_param('object', 'p_object', 'Int32', 'Input', 'N', '6');
	mb_def_param('priv', 'p_priv', 'String', 'Input', 'N', 'D');
	mb_def_param('cache', null, 'Object', 'Output', 'Y', 'cache');
	mb_def_command(29, 'info', 'StoredProcedure', 'mb_check');
	mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
	mb_def_param('object', 'p_object', 'Int32', 'Input', 'N', '5');
	mb_def_param('priv', 'p_priv', 'String', 'Input', 'N', 'R');
	mb_def_param('info', null, 'Object', 'Output', 'Y', 'info');
	mb_def_command(29, 'reset', 'StoredProcedure', 'mb_check');
	mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
	mb_def_param('object', 'p_object', 'Int32', 'Input', 'N', '5');
	mb_def_param('priv', 'p_priv', 'String', 'Input', 'N', 'W');
	mb_def_param('reset', null, 'Object', 'Output', 'Y', 'reset');
	mb_def_command(29, 'switch', 'StoredProcedure', 'mb_check');
	mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
	mb_def_param('object', 'p_object', 'Int32', 'Input', 'N', '5');
	mb_def_param('priv', 'p_priv', 'String', 'Input', 'N', 'W');
	mb_def_param('switch', null, 'Object', 'Output', 'Y', 'switch');
	mb_def_command(30, 'stat', 'StoredProcedure', 'mb_log_stat');
	mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
	mb_def_param('start', 'p_start', 'DateTime', 'Input', null, null);
	mb_def_param('end', 'p_end', 'DateTime', 'Input', null, null);
	mb_def_param('user', 'p_user', 'String', 'Input', null, '%');
	mb_def_param('request', 'p_request', 'String', 'Input', null, '%');
	mb_def_param('cursor', 'p_cursor', 'Cursor', 'Output', null, null);
	mb_def_command(31, 'list', 'StoredProcedure', 'mb_stat_list');
	mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
	mb_def_param('start', 'p_start', 'DateTime', 'Input', null, null);
	mb_def_param('end', 'p_end', 'DateTime', 'Input', null, null);
	mb_def_param('request', 'p_request', 'String', 'Input', null, '%');
	mb_def_param('cursor', 'p_cursor', 'Cursor', 'Output', null, null);
	mb_def_command(31, 'clear', 'StoredProcedure', 'mb_stat_clear');
	mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
	mb_def_param('start', 'p_start', 'DateTime', 'Input', null, null);
	mb_def_param('end', 'p_end', 'DateTime', 'Input', null, null);
	mb_def_param('request', 'p_request', 'String', 'Input', null, '%');
end;
