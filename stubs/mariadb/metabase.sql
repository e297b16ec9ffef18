-- Stand-in for the ObnoLia metabase that 007_Metabase's SQLServer.sql / Oracle.sql create on SQL Server or
-- Oracle (neither can be had here): the same tables, procedures and rows for MariaDB, reached by the service
-- through MySqlConnector. Loaded by setup.sh into the database `obnolia`.
--
-- The metabase is a tree of objects (table objects). Types, as Explorer names them (005 SYS.cs):
--   0 solutions area, 1 data sources area, 2 data source, 3 solution, 4 data source reference, 5 connection
--   (login), 6 project, 7 entity, 8 command, 9 parameter, 10 roles area, 11 service, 12 user (role),
--   13 cache, 14 log, 15 statistics.
-- A named command "ds.login.solution.project.entity.command" is found by name below the solutions area;
-- "*" as ds or login takes the nearest data source reference above the command and the data source's
-- default login. Rights: each object points (ref_acl) at the object whose grants (table acl) apply;
-- the letters are R read, W write, P see permissions, X execute, D delete/clear, A change permissions.
-- A caller's users are the roles the service found him in (AddUserCredits); they are kept per session.

create table objects (
	id_object int not null auto_increment primary key,
	parent int null,
	name varchar(255) not null,
	note varchar(1000) null,
	type int not null,
	url varchar(800) null,
	is_audit char(1) not null default '0',
	is_stat char(1) not null default '0',
	ref_acl int null,
	ref_object int null,
	foreign key (parent) references objects (id_object)
);
create index objects_parent on objects (parent, type, name);

create table privileges (
	priv char(1) not null primary key,
	ord int not null,
	note varchar(100) not null
);

create table acl (
	id_acl int not null,
	id_user int not null,
	priv char(1) not null,
	primary key (id_acl, id_user, priv)
);

create table datasource (
	ref_object int not null primary key,
	provider varchar(255) null,
	connection varchar(2000) null,
	default_login varchar(1000) null,
	overridable_keys varchar(1000) null,
	impersonate char(1) not null default 'N',
	min_timeout int not null default -1,
	max_timeout int not null default 0,
	min_access_timeout int not null default -1,
	max_access_timeout int not null default 0,
	min_lifetime int not null default -1,
	max_lifetime int not null default 0,
	min_records_per_call int not null default -1,
	max_records_per_call int not null default 0,
	max_records int not null default 0,
	min_reader_timeout int not null default -1,
	max_reader_timeout int not null default 0
);

create table commands (
	ref_object int not null primary key,
	type varchar(30) not null default 'StoredProcedure',
	text varchar(4000) null,
	mapping varchar(4000) null,
	start_record int not null default 0,
	max_records int not null default 0,
	cache char(1) null,
	cache_in_memory char(1) not null default 'Y',
	cache_lifetime int not null default 0,
	cache_max_results int not null default 1,
	cache_max_rows int not null default 0,
	cache_triggers varchar(2000) null
);

create table parameters (
	ref_object int not null primary key,
	s_name varchar(255) null,
	type varchar(30) not null default 'String',
	direction varchar(30) not null default 'Input',
	default_value varchar(4000) null,
	p_size int not null default 0,
	scale int not null default 0,
	prec int not null default 0,
	sys_value char(1) null
);

create table sessions (
	id_session bigint not null auto_increment primary key,
	created datetime not null
);

create table session_users (
	id_session bigint not null,
	id_user int not null,
	primary key (id_session, id_user)
);

create table log (
	id_log bigint not null auto_increment primary key,
	id_request bigint null,
	start_date datetime not null,
	duration bigint null,
	usr varchar(100) null,
	request varchar(800) null,
	params varchar(2500) null,
	message varchar(500) null,
	text varchar(1000) null,
	roles varchar(500) null,
	state varchar(10) null,
	records int null,
	cols int null,
	result varchar(2500) null,
	cache int null,
	mode int null
);
create index log_date on log (start_date);

create table stat (
	id_stat bigint not null auto_increment primary key,
	start_date datetime not null,
	request varchar(800) null,
	duration bigint null,
	state varchar(10) null,
	records int null,
	failed int not null default 0,
	cache int not null default 0
);
create index stat_date on stat (start_date);

DELIMITER //

-- ---------------------------------------------------------------------------------------------------
-- Helpers
-- ---------------------------------------------------------------------------------------------------

-- The p_index-th (1-based) dot-separated part of p_text, null when there are fewer parts.
create function mb_part(p_text varchar(800), p_index int) returns varchar(800) deterministic
begin
	declare v_start int default 1;
	declare v_pos int;
	declare v_index int default 1;
	while v_index < p_index do
		set v_pos = locate('.', p_text, v_start);
		if v_pos = 0 then
			return null;
		end if;
		set v_start = v_pos + 1;
		set v_index = v_index + 1;
	end while;
	set v_pos = locate('.', p_text, v_start);
	if v_pos = 0 then
		return substring(p_text, v_start);
	end if;
	return substring(p_text, v_start, v_pos - v_start);
end //

create function mb_parts(p_text varchar(800)) returns int deterministic
begin
	return char_length(p_text) - char_length(replace(p_text, '.', '')) + 1;
end //

-- The caller's privilege letters on an ACL, in the order of table privileges.
create function mb_privs(p_credits bigint, p_acl int) returns varchar(10) reads sql data
begin
	declare v_result varchar(10);
	select concat(
			max(case when a.priv = 'R' then 'R' else '' end),
			max(case when a.priv = 'W' then 'W' else '' end),
			max(case when a.priv = 'P' then 'P' else '' end),
			max(case when a.priv = 'X' then 'X' else '' end),
			max(case when a.priv = 'D' then 'D' else '' end),
			max(case when a.priv = 'A' then 'A' else '' end))
		into v_result
		from acl a join session_users s on s.id_user = a.id_user
		where a.id_acl = p_acl and s.id_session = p_credits;
	return coalesce(v_result, '');
end //

-- '1' when the caller holds the privilege on the object, else '0'.
create function mb_can(p_credits bigint, p_object int, p_priv char(1)) returns char(1) reads sql data
begin
	declare v_acl int;
	select ref_acl into v_acl from objects where id_object = p_object;
	if v_acl is null or locate(p_priv, mb_privs(p_credits, v_acl)) = 0 then
		return '0';
	end if;
	return '1';
end //

create procedure mb_check(p_credits bigint, p_object int, p_priv char(1))
begin
	if mb_can(p_credits, p_object, p_priv) = '0' then
		signal sqlstate '45000' set message_text = 'Insufficient privileges.';
	end if;
end //

-- The object a path "ds.login.solution[.project[.entity[.command]]]" names at p_level (2 solution,
-- 3 project, 4 entity, 5 command); the path must have exactly p_level + 1 parts.
create function mb_find(p_path varchar(800), p_level int) returns int reads sql data
begin
	declare v_id int;
	declare v_level int default 2;
	if p_path is null or p_level < 2 or p_level > 5 or mb_parts(p_path) <> p_level + 1 then
		return null;
	end if;
	select min(o.id_object) into v_id
		from objects o join objects r on r.id_object = o.parent
		where r.type = 0 and o.type = 3 and o.name = mb_part(p_path, 3);
	while v_id is not null and v_level < p_level do
		set v_level = v_level + 1;
		select min(id_object) into v_id from objects
			where parent = v_id and name = mb_part(p_path, v_level + 1)
				and type = case v_level when 3 then 6 when 4 then 7 else 8 end;
	end while;
	return v_id;
end //

-- The command a request string names; an entity whose url is set stands for the entity it names.
create function mb_find_command(p_request varchar(800)) returns int reads sql data
begin
	declare v_id int;
	declare v_url varchar(800);
	set v_id = mb_find(p_request, 5);
	if v_id is null and mb_parts(p_request) = 6 then
		select url into v_url from objects
			where id_object = mb_find(substring(p_request, 1, char_length(p_request) - char_length(mb_part(p_request, 6)) - 1), 4);
		if v_url is not null and char_length(trim(v_url)) > 0 then
			set v_id = mb_find(concat(trim(v_url), '.', mb_part(p_request, 6)), 5);
		end if;
	end if;
	return v_id;
end //

-- The nearest data source reference (type 4) at or above the object, by name unless p_name is '*'.
create function mb_find_datasource(p_object int, p_name varchar(255)) returns int reads sql data
begin
	declare v_id int;
	declare v_object int default p_object;
	while v_object is not null do
		select min(id_object) into v_id from objects
			where parent = v_object and type = 4 and (p_name = '*' or name = p_name);
		if v_id is not null then
			return v_id;
		end if;
		select parent into v_object from objects where id_object = v_object;
	end while;
	return null;
end //

-- The login (type 5) a request "ds.login.solution[.project[.entity]]" names: Explorer's connection test, which
-- names no command.
create function mb_find_login(p_request varchar(800)) returns int reads sql data
begin
	declare v_id int;
	select min(l.id_object) into v_id
		from objects r join objects l on l.parent = r.id_object
		where r.parent = mb_find(p_request, mb_parts(p_request) - 1) and r.type = 4 and r.name = mb_part(p_request, 1)
			and l.type = 5 and l.name = mb_part(p_request, 2);
	return v_id;
end //

-- Rows of the metabase itself: a command (type 8) under an entity, and a parameter (type 9) of the command
-- added last. Used below and by the other stand-in scripts (odbc.sql, assembly.sql).
create procedure mb_def_command(p_entity int, p_name varchar(255), p_type varchar(30), p_text varchar(4000))
begin
	insert into objects (parent, name, type, ref_acl) select p_entity, p_name, 8, ref_acl from objects where id_object = p_entity;
	insert into commands (ref_object, type, text) values (last_insert_id(), p_type, p_text);
end //

create procedure mb_def_param(p_name varchar(255), p_s_name varchar(255), p_type varchar(30), p_direction varchar(30), p_sys_value char(1), p_default varchar(4000))
begin
	declare v_command int;
	select max(id_object) into v_command from objects where type = 8;
	insert into objects (parent, name, type, ref_acl) select v_command, p_name, 9, ref_acl from objects where id_object = v_command;
	insert into parameters (ref_object, s_name, type, direction, sys_value, default_value) values (last_insert_id(), p_s_name, p_type, p_direction, p_sys_value, p_default);
end //

-- ---------------------------------------------------------------------------------------------------
-- Commands of the service (profile ProviderProfiles/Profile[@Name='MariaDB'] in ObnoLia.exe.config)
-- ---------------------------------------------------------------------------------------------------

create procedure mb_get_roles()
begin
	select name from objects where type = 12 order by name;
end //

-- Opens a session (p_id_session null) or adds to one; p_user_credits holds role names, each ended by ';'.
create procedure mb_add_user_credits(p_id_session bigint, p_user_credits varchar(2000), out p_result bigint)
begin
	declare v_rest varchar(2000) default coalesce(p_user_credits, '');
	declare v_pos int;
	if p_id_session is null then
		insert into sessions (created) values (now());
		set p_result = last_insert_id();
	else
		set p_result = p_id_session;
	end if;
	while char_length(v_rest) > 0 do
		set v_pos = locate(';', v_rest);
		if v_pos = 0 then
			set v_pos = char_length(v_rest) + 1;
		end if;
		insert into session_users (id_session, id_user)
			select p_result, o.id_object from objects o
				where o.type = 12 and o.name = substring(v_rest, 1, v_pos - 1)
					and not exists (select 1 from session_users s where s.id_session = p_result and s.id_user = o.id_object);
		set v_rest = substring(v_rest, v_pos + 1);
	end while;
end //

create procedure mb_remove_user_credits(p_id_session bigint)
begin
	delete from session_users where id_session = p_id_session;
	delete from sessions where id_session = p_id_session;
end //

create procedure mb_check_access(p_param_string varchar(800), p_id_credits bigint, out p_result varchar(1))
begin
	set p_result = mb_can(p_id_credits, coalesce(mb_find_command(p_param_string), mb_find_login(p_param_string)), 'X');
end //

-- The definition of a named command for a session: outs describe where and how it runs, rows its parameters.
-- A command whose url names another command runs that command's definition under its own rights. A login's
-- name opens its data source with no command. Audit and statistics are on ('Y') when the flag ('1') is set on
-- the command, an object above it or one of the caller's users.
create procedure mb_get_command(p_id_credits bigint, p_param_string varchar(800),
	out p_provider varchar(255), out p_connection varchar(3000), out p_user_keys varchar(1000), out p_mapping varchar(4000),
	out p_command_text varchar(4000), out p_command_type varchar(30), out p_audit varchar(1), out p_stat varchar(1),
	out p_impersonate varchar(1), out p_cache varchar(1), out p_cache_in_memory varchar(1),
	out p_min_lifetime int, out p_max_lifetime int, out p_min_access_timeout int, out p_max_access_timeout int,
	out p_min_timeout int, out p_max_timeout int, out p_min_records_per_call int, out p_max_records_per_call int,
	out p_max_records int, out p_min_reader_timeout int, out p_max_reader_timeout int, out p_start_record int,
	out p_cache_lifetime int, out p_max_cached_results int, out p_max_cached_rows int, out p_cache_triggers varchar(2000))
begin
	declare v_command int;
	declare v_definition int;
	declare v_ref int;
	declare v_datasource int;
	declare v_login varchar(1000);
	declare v_url varchar(800);
	declare v_object int;
	set v_command = coalesce(mb_find_command(p_param_string), mb_find_login(p_param_string));
	if mb_can(p_id_credits, v_command, 'X') = '1' then
		set v_definition = v_command;
		select url into v_url from objects where id_object = v_command;
		if v_url is not null and char_length(trim(v_url)) > 0 then
			set v_definition = coalesce(mb_find(trim(v_url), 5), v_command);
		end if;
		set v_ref = mb_find_datasource(v_definition, mb_part(p_param_string, 1));
		select ref_object into v_datasource from objects where id_object = v_ref;
		if mb_part(p_param_string, 2) = '*' then
			select default_login into v_login from datasource where ref_object = v_datasource;
		else
			select min(url) into v_login from objects where parent = v_ref and type = 5 and name = mb_part(p_param_string, 2);
		end if;
		select d.provider,
				case when v_login is null or char_length(v_login) = 0 then d.connection else concat(d.connection, ';', v_login) end,
				d.overridable_keys, d.impersonate,
				nullif(d.min_lifetime, -1), nullif(d.max_lifetime, 0), nullif(d.min_access_timeout, -1), nullif(d.max_access_timeout, 0),
				nullif(d.min_timeout, -1), nullif(d.max_timeout, 0), nullif(d.min_records_per_call, -1), nullif(d.max_records_per_call, 0),
				nullif(d.min_reader_timeout, -1), nullif(d.max_reader_timeout, 0), nullif(d.max_records, 0)
			into p_provider, p_connection, p_user_keys, p_impersonate,
				p_min_lifetime, p_max_lifetime, p_min_access_timeout, p_max_access_timeout,
				p_min_timeout, p_max_timeout, p_min_records_per_call, p_max_records_per_call,
				p_min_reader_timeout, p_max_reader_timeout, p_max_records
			from datasource d where d.ref_object = v_datasource;
		select c.mapping, c.text, c.type, c.cache, c.cache_in_memory, c.start_record,
				coalesce(nullif(c.max_records, 0), p_max_records), c.cache_lifetime, c.cache_max_results, c.cache_max_rows,
				replace(c.cache_triggers, '\n', ';')
			into p_mapping, p_command_text, p_command_type, p_cache, p_cache_in_memory, p_start_record,
				p_max_records, p_cache_lifetime, p_max_cached_results, p_max_cached_rows, p_cache_triggers
			from commands c where c.ref_object = v_definition;
		select case when o.is_audit = '1' or exists (select 1 from session_users s join objects u on u.id_object = s.id_user
					where s.id_session = p_id_credits and u.is_audit = '1') then 'Y' else 'N' end,
				case when o.is_stat = '1' or exists (select 1 from session_users s join objects u on u.id_object = s.id_user
					where s.id_session = p_id_credits and u.is_stat = '1') then 'Y' else 'N' end,
				o.parent
			into p_audit, p_stat, v_object
			from objects o where o.id_object = v_command;
		while v_object is not null do
			select case when is_audit = '1' then 'Y' else p_audit end, case when is_stat = '1' then 'Y' else p_stat end, parent
				into p_audit, p_stat, v_object
				from objects where id_object = v_object;
		end while;
	end if;
	select p.s_name, o.name, p.type as param_type, p.direction, p.default_value, p.p_size as param_size, p.scale, p.prec,
			p.sys_value, case when o.is_audit = '1' then 'Y' else 'N' end as is_audit,
			case when locate('X', mb_privs(p_id_credits, o.ref_acl)) > 0 then 'Y' else 'N' end as acl
		from objects o join parameters p on p.ref_object = o.id_object
		where o.parent = v_definition and o.type = 9
		order by o.id_object;
end //

-- p_mode 1: statistics record, 0: log record, 2: both.
create procedure mb_log(p_id bigint, p_start_date datetime, p_time bigint, p_usr varchar(100), p_request varchar(800),
	p_params varchar(2500), p_message varchar(500), p_text varchar(1000), p_roles varchar(500), p_state varchar(10),
	p_records int, p_columns int, p_result varchar(2500), p_cache int, p_mode int)
begin
	if p_mode = 1 or p_mode = 2 then
		insert into stat (start_date, request, duration, state, records, failed, cache)
			values (p_start_date, p_request, p_time, p_state, p_records,
				case when p_message is null then 0 else 1 end, coalesce(p_cache, 0));
	end if;
	if p_mode = 0 or p_mode = 2 then
		insert into log (id_request, start_date, duration, usr, request, params, message, text, roles, state, records, cols, result, cache, mode)
			values (p_id, p_start_date, p_time, p_usr, p_request, p_params, p_message, p_text, p_roles, p_state, p_records, p_columns, p_result, p_cache, p_mode);
	end if;
end //

-- ---------------------------------------------------------------------------------------------------
-- Commands Explorer sends on "*.*.obnolia" (solution obnolia, project metabase); p_credits is the system
-- value "credits" of the caller's session. Reads leave out what the caller may not read (R, P for the
-- permissions); changes without the right fail with "Insufficient privileges.".
-- ---------------------------------------------------------------------------------------------------

create procedure mb_object_list(p_credits bigint, p_object int)
begin
	declare v_log char(1) default mb_can(p_credits, 7, 'W');
	declare v_stat char(1) default mb_can(p_credits, 8, 'W');
	declare v_cache char(1) default mb_can(p_credits, 6, 'W');
	select o.id_object, o.name, o.note, o.type, o.url, o.is_audit, o.is_stat, mb_privs(p_credits, o.ref_acl) as priv_str,
			v_log as log_access, v_stat as stat_access, v_cache as cache_access, o.ref_acl, o.ref_object, c.mapping
		from objects o left join commands c on c.ref_object = o.id_object
		where (o.parent = p_object or (p_object is null and o.parent is null)) and o.type <> 12
			and char_length(mb_privs(p_credits, o.ref_acl)) > 0
		order by o.type, o.name;
end //

create procedure mb_object_info(p_credits bigint, p_object int)
begin
	select o.id_object, o.name, o.note, o.type, o.url, o.is_audit, o.is_stat, mb_privs(p_credits, o.ref_acl) as priv_str,
			mb_can(p_credits, 7, 'W') as log_access, mb_can(p_credits, 8, 'W') as stat_access, mb_can(p_credits, 6, 'W') as cache_access,
			o.ref_acl, o.ref_object
		from objects o where o.id_object = p_object and mb_can(p_credits, o.id_object, 'R') = '1';
end //

-- Every user with every privilege; priv is the ACL's id where the user holds the privilege.
create procedure mb_object_privs(p_credits bigint, p_object int)
begin
	select u.id_object as id_user, u.name, u.note, p.priv as priv_name, p.note as priv_note, a.id_acl as priv
		from objects o
			cross join objects u
			cross join privileges p
			left join acl a on a.id_acl = o.ref_acl and a.id_user = u.id_object and a.priv = p.priv
		where o.id_object = p_object and u.type = 12 and mb_can(p_credits, o.id_object, 'P') = '1'
		order by u.name, u.id_object, p.ord;
end //

-- p_acl: "id_user;PRIVS|id_user;PRIVS"; the object gets its own ACL. p_result: the caller's new privileges.
create procedure mb_object_acl(p_credits bigint, p_object int, p_acl varchar(4000), out p_result varchar(10))
begin
	declare v_rest varchar(4000) default coalesce(p_acl, '');
	declare v_item varchar(4000);
	declare v_pos int;
	call mb_check(p_credits, p_object, 'A');
	delete from acl where id_acl = p_object;
	update objects set ref_acl = p_object where id_object = p_object;
	while char_length(v_rest) > 0 do
		set v_pos = locate('|', v_rest);
		if v_pos = 0 then
			set v_pos = char_length(v_rest) + 1;
		end if;
		set v_item = substring(v_rest, 1, v_pos - 1);
		set v_rest = substring(v_rest, v_pos + 1);
		set v_pos = locate(';', v_item);
		if v_pos > 1 then
			insert into acl (id_acl, id_user, priv)
				select p_object, u.id_object, p.priv from objects u cross join privileges p
					where u.id_object = cast(substring(v_item, 1, v_pos - 1) as signed) and u.type = 12
						and locate(p.priv, substring(v_item, v_pos + 1)) > 0
						and not exists (select 1 from acl a where a.id_acl = p_object and a.id_user = u.id_object and a.priv = p.priv);
		end if;
	end while;
	set p_result = mb_privs(p_credits, p_object);
end //

-- The new object's type follows from its parent (a data source reference when p_ref_object is given).
create procedure mb_object_insert(p_credits bigint, p_parent int, p_ref_object int, p_name varchar(255), p_note varchar(1000),
	p_url varchar(800), p_audit char(1), p_stat char(1), out p_result int)
begin
	declare v_type int;
	call mb_check(p_credits, p_parent, 'W');
	select case when p_ref_object is not null then 4 when type = 0 then 3 when type = 3 then 6 when type = 6 then 7
			when type = 4 then 5 end
		into v_type from objects where id_object = p_parent;
	if v_type is null then
		signal sqlstate '45000' set message_text = 'This object can not be added here.';
	end if;
	insert into objects (parent, name, note, type, url, is_audit, is_stat, ref_acl, ref_object)
		select p_parent, p_name, p_note, v_type, p_url, coalesce(p_audit, '0'), coalesce(p_stat, '0'), ref_acl, p_ref_object
			from objects where id_object = p_parent;
	set p_result = last_insert_id();
end //

-- The audit and statistics flags change only for a caller who may write the log / statistics objects.
create procedure mb_object_update(p_credits bigint, p_object int, p_name varchar(255), p_note varchar(1000),
	p_url varchar(800), p_audit char(1), p_stat char(1))
begin
	call mb_check(p_credits, p_object, 'W');
	update objects set name = p_name, note = p_note, url = p_url,
			is_audit = case when mb_can(p_credits, 7, 'W') = '1' then coalesce(p_audit, '0') else is_audit end,
			is_stat = case when mb_can(p_credits, 8, 'W') = '1' then coalesce(p_stat, '0') else is_stat end
		where id_object = p_object;
end //

create procedure mb_command_info(p_credits bigint, p_command int)
begin
	select o.id_object, o.name, o.note, o.url, o.is_audit, o.is_stat, mb_privs(p_credits, o.ref_acl) as priv_str,
			mb_can(p_credits, 7, 'W') as log_access, mb_can(p_credits, 8, 'W') as stat_access, mb_can(p_credits, 6, 'W') as cache_access,
			o.ref_acl, o.ref_object, c.type, c.text, c.mapping, c.start_record, c.max_records, c.cache, c.cache_in_memory,
			c.cache_lifetime, c.cache_max_results, c.cache_max_rows, c.cache_triggers
		from objects o join commands c on c.ref_object = o.id_object
		where o.id_object = p_command and mb_can(p_credits, o.id_object, 'R') = '1';
end //

create procedure mb_command_update(p_credits bigint, p_command int, p_name varchar(255), p_note varchar(1000), p_url varchar(800),
	p_audit char(1), p_stat char(1), p_type varchar(30), p_text varchar(4000), p_mapping varchar(4000), p_start_record int,
	p_max_records int, p_cached char(1), p_cache_in_memory char(1), p_cache_lifetime int, p_max_cached_results int,
	p_max_cached_rows int, p_cache_triggers varchar(2000))
begin
	call mb_object_update(p_credits, p_command, p_name, p_note, p_url, p_audit, p_stat);
	update commands set type = coalesce(p_type, 'StoredProcedure'), text = p_text, mapping = p_mapping,
			start_record = coalesce(p_start_record, 0), max_records = coalesce(p_max_records, 0), cache = p_cached,
			cache_in_memory = coalesce(p_cache_in_memory, 'Y'), cache_lifetime = coalesce(p_cache_lifetime, 0),
			cache_max_results = coalesce(p_max_cached_results, 1), cache_max_rows = coalesce(p_max_cached_rows, 0),
			cache_triggers = p_cache_triggers
		where ref_object = p_command;
end //

create procedure mb_command_insert(p_credits bigint, p_parent int, p_name varchar(255), p_note varchar(1000), p_url varchar(800),
	p_audit char(1), p_stat char(1), p_type varchar(30), p_text varchar(4000), p_mapping varchar(4000), p_start_record int,
	p_max_records int, p_cached char(1), p_cache_in_memory char(1), p_cache_lifetime int, p_max_cached_results int,
	p_max_cached_rows int, p_cache_triggers varchar(2000), out p_result int)
begin
	call mb_check(p_credits, p_parent, 'W');
	if not exists (select 1 from objects where id_object = p_parent and type = 7) then
		signal sqlstate '45000' set message_text = 'A command is added to an entity.';
	end if;
	insert into objects (parent, name, note, type, url, is_audit, is_stat, ref_acl)
		select p_parent, p_name, p_note, 8, p_url, coalesce(p_audit, '0'), coalesce(p_stat, '0'), ref_acl from objects where id_object = p_parent;
	set p_result = last_insert_id();
	insert into commands (ref_object, type, text, mapping, start_record, max_records, cache, cache_in_memory, cache_lifetime,
			cache_max_results, cache_max_rows, cache_triggers)
		values (p_result, coalesce(p_type, 'StoredProcedure'), p_text, p_mapping, coalesce(p_start_record, 0), coalesce(p_max_records, 0),
			p_cached, coalesce(p_cache_in_memory, 'Y'), coalesce(p_cache_lifetime, 0), coalesce(p_max_cached_results, 1),
			coalesce(p_max_cached_rows, 0), p_cache_triggers);
end //

create procedure mb_parameter_list(p_credits bigint, p_command int)
begin
	select o.id_object, o.name, o.note, o.url, o.is_audit, o.is_stat, mb_privs(p_credits, o.ref_acl) as priv_str,
			mb_can(p_credits, 7, 'W') as log_access, o.ref_acl, o.ref_object,
			p.s_name, p.type, p.direction, p.default_value, p.p_size, p.scale, p.prec, p.sys_value
		from objects o join parameters p on p.ref_object = o.id_object
		where o.parent = p_command and o.type = 9 and mb_can(p_credits, p_command, 'R') = '1'
		order by o.id_object;
end //

create procedure mb_parameter_info(p_credits bigint, p_parameter int)
begin
	select o.id_object, o.name, o.note, o.url, o.is_audit, mb_privs(p_credits, o.ref_acl) as priv_str,
			mb_can(p_credits, 7, 'W') as log_access, o.ref_acl, o.ref_object,
			p.s_name, p.type, p.direction, p.default_value, p.p_size, p.scale, p.prec, p.sys_value
		from objects o join parameters p on p.ref_object = o.id_object
		where o.id_object = p_parameter and mb_can(p_credits, o.id_object, 'R') = '1';
end //

create procedure mb_parameter_update(p_credits bigint, p_parameter int, p_name varchar(255), p_note varchar(1000), p_audit char(1),
	p_default_value varchar(4000), p_s_name varchar(255), p_type varchar(30), p_direction varchar(30), p_size int, p_scale int,
	p_prec int, p_sys_value char(1))
begin
	declare v_url varchar(800);
	select url into v_url from objects where id_object = p_parameter;
	call mb_object_update(p_credits, p_parameter, p_name, p_note, v_url, p_audit, null);
	update parameters set default_value = p_default_value, s_name = p_s_name, type = coalesce(p_type, 'String'),
			direction = coalesce(p_direction, 'Input'), p_size = coalesce(p_size, 0), scale = coalesce(p_scale, 0),
			prec = coalesce(p_prec, 0), sys_value = p_sys_value
		where ref_object = p_parameter;
end //

create procedure mb_parameter_insert(p_credits bigint, p_parent int, p_name varchar(255), p_note varchar(1000), p_audit char(1),
	p_default_value varchar(4000), p_s_name varchar(255), p_type varchar(30), p_direction varchar(30), p_size int, p_scale int,
	p_prec int, p_sys_value char(1), out p_result int)
begin
	call mb_check(p_credits, p_parent, 'W');
	if not exists (select 1 from objects where id_object = p_parent and type = 8) then
		signal sqlstate '45000' set message_text = 'A parameter is added to a command.';
	end if;
	insert into objects (parent, name, note, type, is_audit, ref_acl)
		select p_parent, p_name, p_note, 9, coalesce(p_audit, '0'), ref_acl from objects where id_object = p_parent;
	set p_result = last_insert_id();
	insert into parameters (ref_object, s_name, type, direction, default_value, p_size, scale, prec, sys_value)
		values (p_result, p_s_name, coalesce(p_type, 'String'), coalesce(p_direction, 'Input'), p_default_value, coalesce(p_size, 0),
			coalesce(p_scale, 0), coalesce(p_prec, 0), p_sys_value);
end //

create procedure mb_datasource_info(p_credits bigint, p_datasource int)
begin
	select o.id_object, o.name, o.note, o.type, o.url, o.is_audit, o.is_stat, mb_privs(p_credits, o.ref_acl) as priv_str,
			mb_can(p_credits, 7, 'W') as log_access, mb_can(p_credits, 8, 'W') as stat_access, o.ref_acl, o.ref_object,
			d.provider, d.connection, d.default_login, d.overridable_keys, d.impersonate, d.min_timeout, d.max_timeout,
			d.min_access_timeout, d.max_access_timeout, d.min_lifetime, d.max_lifetime, d.min_records_per_call,
			d.max_records_per_call, d.max_records, d.min_reader_timeout, d.max_reader_timeout
		from objects o join datasource d on d.ref_object = o.id_object
		where o.id_object = p_datasource and mb_can(p_credits, o.id_object, 'R') = '1';
end //

create procedure mb_datasource_update(p_credits bigint, p_datasource int, p_name varchar(255), p_note varchar(1000), p_url varchar(800),
	p_audit char(1), p_stat char(1), p_connection varchar(2000), p_provider varchar(255), p_user_keys varchar(1000),
	p_login varchar(1000), p_impersonate char(1), p_min_timeout int, p_max_timeout int, p_min_access_timeout int,
	p_max_access_timeout int, p_min_lifetime int, p_max_lifetime int, p_min_records_per_call int, p_max_records_per_call int,
	p_max_records int, p_min_reader_timeout int, p_max_reader_timeout int)
begin
	call mb_object_update(p_credits, p_datasource, p_name, p_note, p_url, p_audit, p_stat);
	update datasource set connection = p_connection, provider = p_provider, overridable_keys = p_user_keys, default_login = p_login,
			impersonate = coalesce(p_impersonate, 'N'), min_timeout = coalesce(p_min_timeout, -1), max_timeout = coalesce(p_max_timeout, 0),
			min_access_timeout = coalesce(p_min_access_timeout, -1), max_access_timeout = coalesce(p_max_access_timeout, 0),
			min_lifetime = coalesce(p_min_lifetime, -1), max_lifetime = coalesce(p_max_lifetime, 0),
			min_records_per_call = coalesce(p_min_records_per_call, -1), max_records_per_call = coalesce(p_max_records_per_call, 0),
			max_records = coalesce(p_max_records, 0), min_reader_timeout = coalesce(p_min_reader_timeout, -1),
			max_reader_timeout = coalesce(p_max_reader_timeout, 0)
		where ref_object = p_datasource;
end //

-- Without a parent the data source goes to the data sources area.
create procedure mb_datasource_insert(p_credits bigint, p_parent int, p_name varchar(255), p_note varchar(1000), p_url varchar(800),
	p_audit char(1), p_stat char(1), p_connection varchar(2000), p_provider varchar(255), p_user_keys varchar(1000),
	p_login varchar(1000), p_impersonate char(1), p_min_timeout int, p_max_timeout int, p_min_access_timeout int,
	p_max_access_timeout int, p_min_lifetime int, p_max_lifetime int, p_min_records_per_call int, p_max_records_per_call int,
	p_max_records int, p_min_reader_timeout int, p_max_reader_timeout int, out p_result int)
begin
	declare v_parent int default p_parent;
	if v_parent is null then
		select min(id_object) into v_parent from objects where type = 1;
	end if;
	call mb_check(p_credits, v_parent, 'W');
	if not exists (select 1 from objects where id_object = v_parent and type = 1) then
		signal sqlstate '45000' set message_text = 'A data source is added to the data sources.';
	end if;
	insert into objects (parent, name, note, type, url, is_audit, is_stat, ref_acl)
		select v_parent, p_name, p_note, 2, p_url, coalesce(p_audit, '0'), coalesce(p_stat, '0'), ref_acl from objects where id_object = v_parent;
	set p_result = last_insert_id();
	insert into datasource (ref_object) values (p_result);
	update datasource set connection = p_connection, provider = p_provider, overridable_keys = p_user_keys, default_login = p_login,
			impersonate = coalesce(p_impersonate, 'N'), min_timeout = coalesce(p_min_timeout, -1), max_timeout = coalesce(p_max_timeout, 0),
			min_access_timeout = coalesce(p_min_access_timeout, -1), max_access_timeout = coalesce(p_max_access_timeout, 0),
			min_lifetime = coalesce(p_min_lifetime, -1), max_lifetime = coalesce(p_max_lifetime, 0),
			min_records_per_call = coalesce(p_min_records_per_call, -1), max_records_per_call = coalesce(p_max_records_per_call, 0),
			max_records = coalesce(p_max_records, 0), min_reader_timeout = coalesce(p_min_reader_timeout, -1),
			max_reader_timeout = coalesce(p_max_reader_timeout, 0)
		where ref_object = p_result;
end //

create procedure mb_user_list(p_credits bigint)
begin
	select o.id_object, o.name, o.note, o.type, o.url, o.is_audit, o.is_stat, mb_privs(p_credits, o.ref_acl) as priv_str,
			mb_can(p_credits, 7, 'W') as log_access, mb_can(p_credits, 8, 'W') as stat_access, mb_can(p_credits, 6, 'W') as cache_access,
			o.ref_acl, o.ref_object
		from objects o
		where o.type = 12 and char_length(mb_privs(p_credits, o.ref_acl)) > 0
		order by o.name;
end //

create procedure mb_user_info(p_credits bigint, p_user int)
begin
	select o.id_object, o.name, o.note, o.type, o.url, o.is_audit, o.is_stat, mb_privs(p_credits, o.ref_acl) as priv_str,
			mb_can(p_credits, 7, 'W') as log_access, mb_can(p_credits, 8, 'W') as stat_access, o.ref_acl, o.ref_object
		from objects o where o.id_object = p_user and o.type = 12 and mb_can(p_credits, o.id_object, 'R') = '1';
end //

create procedure mb_user_update(p_credits bigint, p_user int, p_name varchar(255), p_note varchar(1000), p_audit char(1), p_stat char(1))
begin
	declare v_url varchar(800);
	select url into v_url from objects where id_object = p_user;
	call mb_object_update(p_credits, p_user, p_name, p_note, v_url, p_audit, p_stat);
end //

-- Users go to the roles area.
create procedure mb_user_insert(p_credits bigint, p_name varchar(255), p_note varchar(1000), p_audit char(1), p_stat char(1), out p_result int)
begin
	declare v_parent int;
	select min(id_object) into v_parent from objects where type = 10;
	call mb_check(p_credits, v_parent, 'W');
	insert into objects (parent, name, note, type, is_audit, is_stat, ref_acl)
		select v_parent, p_name, p_note, 12, coalesce(p_audit, '0'), coalesce(p_stat, '0'), ref_acl from objects where id_object = v_parent;
	set p_result = last_insert_id();
end //

-- Audited requests per user and request between two days (patterns with % and _).
create procedure mb_log_stat(p_credits bigint, p_start datetime, p_end datetime, p_user varchar(100), p_request varchar(800))
begin
	select usr as `user`, request, count(*) as count,
			sum(case when state like '%C%' then 1 else 0 end) as canceled,
			sum(case when message is null then 0 else 1 end) as errors,
			sum(duration) as duration, min(start_date) as first_date, max(start_date) as last_date
		from log
		where start_date >= p_start and start_date < date_add(p_end, interval 1 day)
			and coalesce(usr, '') like coalesce(p_user, '%') and coalesce(request, '') like coalesce(p_request, '%')
			and mb_can(p_credits, 7, 'R') = '1'
		group by usr, request
		order by usr, request;
end //

-- Statistics per request between two days.
create procedure mb_stat_list(p_credits bigint, p_start datetime, p_end datetime, p_request varchar(800))
begin
	select request, count(*) as count, sum(failed) as failed,
			sum(case when state like '%C%' then 1 else 0 end) as canceled, sum(cache) as cached,
			sum(duration) as duration, min(duration) as min_duration, max(duration) as max_duration
		from stat
		where start_date >= p_start and start_date < date_add(p_end, interval 1 day)
			and coalesce(request, '') like coalesce(p_request, '%') and mb_can(p_credits, 8, 'R') = '1'
		group by request
		order by request;
end //

create procedure mb_stat_clear(p_credits bigint, p_start datetime, p_end datetime, p_request varchar(800))
begin
	call mb_check(p_credits, 8, 'D');
	delete from stat
		where start_date >= p_start and start_date < date_add(p_end, interval 1 day)
			and coalesce(request, '') like coalesce(p_request, '%');
end //

DELIMITER ;

-- ---------------------------------------------------------------------------------------------------
-- Rows
-- ---------------------------------------------------------------------------------------------------

insert into privileges (priv, ord, note) values
	('R', 1, 'Read'), ('W', 2, 'Write'), ('P', 3, 'Permissions'), ('X', 4, 'Execute'), ('D', 5, 'Delete'), ('A', 6, 'Administer');

-- Areas, the metabase as data source (ref_object 2, which 007's wizard updates), the service's objects.
insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values
	(1, null, 'Data Sources', null, 1, 1, null),
	(2, 1, 'Metabase', 'The metabase itself', 2, 1, null),
	(3, null, 'Solutions', null, 0, 3, null),
	(4, null, 'Roles', null, 10, 4, null),
	(5, null, 'Service', null, 11, 5, null),
	(6, 5, 'Cache', null, 13, 5, null),
	(7, 5, 'Log', null, 14, 5, null),
	(8, 5, 'Statistics', null, 15, 5, null);

-- Users are roles: the service gives a caller those its profile finds him in (Map/Role, Windows groups).
insert into objects (id_object, parent, name, note, type, ref_acl) values
	(10, 4, 'Everyone', null, 12, 4),
	(11, 4, 'Anonymous', null, 12, 4),
	(12, 4, 'Authenticated Users', null, 12, 4),
	(13, 4, 'ObnoLia Users', null, 12, 4),
	(14, 4, 'ObnoLia Administrators', null, 12, 4),
	(15, 4, 'Sample Auditors', 'Holds the only right on sample.demo.items.secret', 12, 4);

-- Administrators hold every right on the areas, users may read and execute.
insert into acl (id_acl, id_user, priv)
	select o.id_object, 14, p.priv from objects o cross join privileges p where o.id_object in (1, 3, 4, 5);
insert into acl (id_acl, id_user, priv)
	select o.id_object, 13, p.priv from objects o cross join privileges p where o.id_object in (1, 3, 4, 5) and p.priv in ('R', 'X');

insert into datasource (ref_object, provider, connection, default_login) values
	(2, 'MySqlConnector', 'Server=127.0.0.1;Port=3306;Database=obnolia', 'User ID=obnolia;Password=obnolia');

-- Solution obnolia, project metabase: the commands Explorer and the service's admin requests use.
insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values
	(20, 3, 'obnolia', 'The metabase', 3, 3, null),
	(21, 20, 'Metabase', null, 4, 3, 2),
	(22, 20, 'metabase', null, 6, 3, null),
	(23, 22, 'object', null, 7, 3, null),
	(24, 22, 'command', null, 7, 3, null),
	(25, 22, 'parameter', null, 7, 3, null),
	(26, 22, 'datasource', null, 7, 3, null),
	(27, 22, 'user', null, 7, 3, null),
	(28, 22, 'cache', null, 7, 3, null),
	(29, 22, 'service', null, 7, 3, null),
	(30, 22, 'log', null, 7, 3, null),
	(31, 22, 'stat', null, 7, 3, null);

-- The sample target database and its solution sample.demo.
insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values
	(40, 1, 'Sample', 'obnolia_sample', 2, 1, null),
	(41, 3, 'sample', 'Sample solution', 3, 3, null),
	(42, 41, 'Sample', null, 4, 3, 40),
	(43, 41, 'demo', null, 6, 3, null),
	(44, 43, 'items', null, 7, 3, null),
	(45, 43, 'locked', 'Users may read it only', 7, 45, null);
insert into acl (id_acl, id_user, priv) values (45, 13, 'R'), (45, 14, 'R');

insert into datasource (ref_object, provider, connection, default_login) values
	(40, 'MySqlConnector', 'Server=127.0.0.1;Port=3306;Database=obnolia_sample', 'User ID=obnolia;Password=obnolia');

alter table objects auto_increment = 100;

-- Parameter rows: name (client), s_name (procedure), type, direction, sys_value ('Y': system value named by
-- the default, 'N': constant default, null: the client's value), default.
call mb_def_command(23, 'list', 'StoredProcedure', 'mb_object_list');
call mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
call mb_def_param('object', 'p_object', 'Int32', 'Input', null, null);
call mb_def_command(23, 'info', 'StoredProcedure', 'mb_object_info');
call mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
call mb_def_param('object', 'p_object', 'Int32', 'Input', null, null);
call mb_def_command(23, 'privs', 'StoredProcedure', 'mb_object_privs');
call mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
call mb_def_param('object', 'p_object', 'Int32', 'Input', null, null);
call mb_def_command(23, 'acl', 'StoredProcedure', 'mb_object_acl');
call mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
call mb_def_param('object', 'p_object', 'Int32', 'Input', null, null);
call mb_def_param('acl', 'p_acl', 'String', 'Input', null, null);
call mb_def_param('result', 'p_result', 'String', 'Output', null, null);
call mb_def_command(23, 'insert', 'StoredProcedure', 'mb_object_insert');
call mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
call mb_def_param('parent', 'p_parent', 'Int32', 'Input', null, null);
call mb_def_param('ref_object', 'p_ref_object', 'Int32', 'Input', null, null);
call mb_def_param('name', 'p_name', 'String', 'Input', null, null);
call mb_def_param('note', 'p_note', 'String', 'Input', null, null);
call mb_def_param('url', 'p_url', 'String', 'Input', null, null);
call mb_def_param('audit', 'p_audit', 'String', 'Input', null, null);
call mb_def_param('stat', 'p_stat', 'String', 'Input', null, null);
call mb_def_param('result', 'p_result', 'Int32', 'Output', null, null);
call mb_def_command(23, 'update', 'StoredProcedure', 'mb_object_update');
call mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
call mb_def_param('object', 'p_object', 'Int32', 'Input', null, null);
call mb_def_param('name', 'p_name', 'String', 'Input', null, null);
call mb_def_param('note', 'p_note', 'String', 'Input', null, null);
call mb_def_param('url', 'p_url', 'String', 'Input', null, null);
call mb_def_param('audit', 'p_audit', 'String', 'Input', null, null);
call mb_def_param('stat', 'p_stat', 'String', 'Input', null, null);

call mb_def_command(24, 'info', 'StoredProcedure', 'mb_command_info');
call mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
call mb_def_param('command', 'p_command', 'Int32', 'Input', null, null);
call mb_def_command(24, 'update', 'StoredProcedure', 'mb_command_update');
call mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
call mb_def_param('command', 'p_command', 'Int32', 'Input', null, null);
call mb_def_param('name', 'p_name', 'String', 'Input', null, null);
call mb_def_param('note', 'p_note', 'String', 'Input', null, null);
call mb_def_param('url', 'p_url', 'String', 'Input', null, null);
call mb_def_param('audit', 'p_audit', 'String', 'Input', null, null);
call mb_def_param('stat', 'p_stat', 'String', 'Input', null, null);
call mb_def_param('type', 'p_type', 'String', 'Input', null, null);
call mb_def_param('text', 'p_text', 'String', 'Input', null, null);
call mb_def_param('mapping', 'p_mapping', 'String', 'Input', null, null);
call mb_def_param('start_record', 'p_start_record', 'Int32', 'Input', null, null);
call mb_def_param('max_records', 'p_max_records', 'Int32', 'Input', null, null);
call mb_def_param('cached', 'p_cached', 'String', 'Input', null, null);
call mb_def_param('cache_in_memory', 'p_cache_in_memory', 'String', 'Input', null, null);
call mb_def_param('cache_lifetime', 'p_cache_lifetime', 'Int32', 'Input', null, null);
call mb_def_param('max_cached_results', 'p_max_cached_results', 'Int32', 'Input', null, null);
call mb_def_param('max_cached_rows', 'p_max_cached_rows', 'Int32', 'Input', null, null);
call mb_def_param('cache_triggers', 'p_cache_triggers', 'String', 'Input', null, null);
call mb_def_command(24, 'insert', 'StoredProcedure', 'mb_command_insert');
call mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
call mb_def_param('parent', 'p_parent', 'Int32', 'Input', null, null);
call mb_def_param('name', 'p_name', 'String', 'Input', null, null);
call mb_def_param('note', 'p_note', 'String', 'Input', null, null);
call mb_def_param('url', 'p_url', 'String', 'Input', null, null);
call mb_def_param('audit', 'p_audit', 'String', 'Input', null, null);
call mb_def_param('stat', 'p_stat', 'String', 'Input', null, null);
call mb_def_param('type', 'p_type', 'String', 'Input', null, null);
call mb_def_param('text', 'p_text', 'String', 'Input', null, null);
call mb_def_param('mapping', 'p_mapping', 'String', 'Input', null, null);
call mb_def_param('start_record', 'p_start_record', 'Int32', 'Input', null, null);
call mb_def_param('max_records', 'p_max_records', 'Int32', 'Input', null, null);
call mb_def_param('cached', 'p_cached', 'String', 'Input', null, null);
call mb_def_param('cache_in_memory', 'p_cache_in_memory', 'String', 'Input', null, null);
call mb_def_param('cache_lifetime', 'p_cache_lifetime', 'Int32', 'Input', null, null);
call mb_def_param('max_cached_results', 'p_max_cached_results', 'Int32', 'Input', null, null);
call mb_def_param('max_cached_rows', 'p_max_cached_rows', 'Int32', 'Input', null, null);
call mb_def_param('cache_triggers', 'p_cache_triggers', 'String', 'Input', null, null);
call mb_def_param('result', 'p_result', 'Int32', 'Output', null, null);

call mb_def_command(25, 'list', 'StoredProcedure', 'mb_parameter_list');
call mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
call mb_def_param('command', 'p_command', 'Int32', 'Input', null, null);
call mb_def_command(25, 'info', 'StoredProcedure', 'mb_parameter_info');
call mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
call mb_def_param('parameter', 'p_parameter', 'Int32', 'Input', null, null);
call mb_def_command(25, 'update', 'StoredProcedure', 'mb_parameter_update');
call mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
call mb_def_param('parameter', 'p_parameter', 'Int32', 'Input', null, null);
call mb_def_param('name', 'p_name', 'String', 'Input', null, null);
call mb_def_param('note', 'p_note', 'String', 'Input', null, null);
call mb_def_param('audit', 'p_audit', 'String', 'Input', null, null);
call mb_def_param('default_value', 'p_default_value', 'String', 'Input', null, null);
call mb_def_param('s_name', 'p_s_name', 'String', 'Input', null, null);
call mb_def_param('type', 'p_type', 'String', 'Input', null, null);
call mb_def_param('direction', 'p_direction', 'String', 'Input', null, null);
call mb_def_param('size', 'p_size', 'Int32', 'Input', null, null);
call mb_def_param('scale', 'p_scale', 'Int32', 'Input', null, null);
call mb_def_param('prec', 'p_prec', 'Int32', 'Input', null, null);
call mb_def_param('sys_value', 'p_sys_value', 'String', 'Input', null, null);
call mb_def_command(25, 'insert', 'StoredProcedure', 'mb_parameter_insert');
call mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
call mb_def_param('parent', 'p_parent', 'Int32', 'Input', null, null);
call mb_def_param('name', 'p_name', 'String', 'Input', null, null);
call mb_def_param('note', 'p_note', 'String', 'Input', null, null);
call mb_def_param('audit', 'p_audit', 'String', 'Input', null, null);
call mb_def_param('default_value', 'p_default_value', 'String', 'Input', null, null);
call mb_def_param('s_name', 'p_s_name', 'String', 'Input', null, null);
call mb_def_param('type', 'p_type', 'String', 'Input', null, null);
call mb_def_param('direction', 'p_direction', 'String', 'Input', null, null);
call mb_def_param('size', 'p_size', 'Int32', 'Input', null, null);
call mb_def_param('scale', 'p_scale', 'Int32', 'Input', null, null);
call mb_def_param('prec', 'p_prec', 'Int32', 'Input', null, null);
call mb_def_param('sys_value', 'p_sys_value', 'String', 'Input', null, null);
call mb_def_param('result', 'p_result', 'Int32', 'Output', null, null);

call mb_def_command(26, 'info', 'StoredProcedure', 'mb_datasource_info');
call mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
call mb_def_param('datasource', 'p_datasource', 'Int32', 'Input', null, null);
call mb_def_command(26, 'update', 'StoredProcedure', 'mb_datasource_update');
call mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
call mb_def_param('datasource', 'p_datasource', 'Int32', 'Input', null, null);
call mb_def_param('name', 'p_name', 'String', 'Input', null, null);
call mb_def_param('note', 'p_note', 'String', 'Input', null, null);
call mb_def_param('url', 'p_url', 'String', 'Input', null, null);
call mb_def_param('audit', 'p_audit', 'String', 'Input', null, null);
call mb_def_param('stat', 'p_stat', 'String', 'Input', null, null);
call mb_def_param('connection', 'p_connection', 'String', 'Input', null, null);
call mb_def_param('provider', 'p_provider', 'String', 'Input', null, null);
call mb_def_param('user_keys', 'p_user_keys', 'String', 'Input', null, null);
call mb_def_param('login', 'p_login', 'String', 'Input', null, null);
call mb_def_param('impersonate', 'p_impersonate', 'String', 'Input', null, null);
call mb_def_param('min_timeout', 'p_min_timeout', 'Int32', 'Input', null, null);
call mb_def_param('max_timeout', 'p_max_timeout', 'Int32', 'Input', null, null);
call mb_def_param('min_access_timeout', 'p_min_access_timeout', 'Int32', 'Input', null, null);
call mb_def_param('max_access_timeout', 'p_max_access_timeout', 'Int32', 'Input', null, null);
call mb_def_param('min_lifetime', 'p_min_lifetime', 'Int32', 'Input', null, null);
call mb_def_param('max_lifetime', 'p_max_lifetime', 'Int32', 'Input', null, null);
call mb_def_param('min_records_per_call', 'p_min_records_per_call', 'Int32', 'Input', null, null);
call mb_def_param('max_records_per_call', 'p_max_records_per_call', 'Int32', 'Input', null, null);
call mb_def_param('max_records', 'p_max_records', 'Int32', 'Input', null, null);
call mb_def_param('min_reader_timeout', 'p_min_reader_timeout', 'Int32', 'Input', null, null);
call mb_def_param('max_reader_timeout', 'p_max_reader_timeout', 'Int32', 'Input', null, null);
call mb_def_command(26, 'insert', 'StoredProcedure', 'mb_datasource_insert');
call mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
call mb_def_param('parent', 'p_parent', 'Int32', 'Input', null, null);
call mb_def_param('name', 'p_name', 'String', 'Input', null, null);
call mb_def_param('note', 'p_note', 'String', 'Input', null, null);
call mb_def_param('url', 'p_url', 'String', 'Input', null, null);
call mb_def_param('audit', 'p_audit', 'String', 'Input', null, null);
call mb_def_param('stat', 'p_stat', 'String', 'Input', null, null);
call mb_def_param('connection', 'p_connection', 'String', 'Input', null, null);
call mb_def_param('provider', 'p_provider', 'String', 'Input', null, null);
call mb_def_param('user_keys', 'p_user_keys', 'String', 'Input', null, null);
call mb_def_param('login', 'p_login', 'String', 'Input', null, null);
call mb_def_param('impersonate', 'p_impersonate', 'String', 'Input', null, null);
call mb_def_param('min_timeout', 'p_min_timeout', 'Int32', 'Input', null, null);
call mb_def_param('max_timeout', 'p_max_timeout', 'Int32', 'Input', null, null);
call mb_def_param('min_access_timeout', 'p_min_access_timeout', 'Int32', 'Input', null, null);
call mb_def_param('max_access_timeout', 'p_max_access_timeout', 'Int32', 'Input', null, null);
call mb_def_param('min_lifetime', 'p_min_lifetime', 'Int32', 'Input', null, null);
call mb_def_param('max_lifetime', 'p_max_lifetime', 'Int32', 'Input', null, null);
call mb_def_param('min_records_per_call', 'p_min_records_per_call', 'Int32', 'Input', null, null);
call mb_def_param('max_records_per_call', 'p_max_records_per_call', 'Int32', 'Input', null, null);
call mb_def_param('max_records', 'p_max_records', 'Int32', 'Input', null, null);
call mb_def_param('min_reader_timeout', 'p_min_reader_timeout', 'Int32', 'Input', null, null);
call mb_def_param('max_reader_timeout', 'p_max_reader_timeout', 'Int32', 'Input', null, null);
call mb_def_param('result', 'p_result', 'Int32', 'Output', null, null);

call mb_def_command(27, 'list', 'StoredProcedure', 'mb_user_list');
call mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
call mb_def_command(27, 'info', 'StoredProcedure', 'mb_user_info');
call mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
call mb_def_param('user', 'p_user', 'Int32', 'Input', null, null);
call mb_def_command(27, 'update', 'StoredProcedure', 'mb_user_update');
call mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
call mb_def_param('user', 'p_user', 'Int32', 'Input', null, null);
call mb_def_param('name', 'p_name', 'String', 'Input', null, null);
call mb_def_param('note', 'p_note', 'String', 'Input', null, null);
call mb_def_param('audit', 'p_audit', 'String', 'Input', null, null);
call mb_def_param('stat', 'p_stat', 'String', 'Input', null, null);
call mb_def_command(27, 'insert', 'StoredProcedure', 'mb_user_insert');
call mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
call mb_def_param('name', 'p_name', 'String', 'Input', null, null);
call mb_def_param('note', 'p_note', 'String', 'Input', null, null);
call mb_def_param('audit', 'p_audit', 'String', 'Input', null, null);
call mb_def_param('stat', 'p_stat', 'String', 'Input', null, null);
call mb_def_param('result', 'p_result', 'Int32', 'Output', null, null);

-- Admin requests: the procedure checks the right on the service's object; the output parameter without
-- s_name whose system value is cache, reset, switch, stat or info makes the service act.
call mb_def_command(28, 'info', 'StoredProcedure', 'mb_check');
call mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
call mb_def_param('object', 'p_object', 'Int32', 'Input', 'N', '6');
call mb_def_param('priv', 'p_priv', 'String', 'Input', 'N', 'R');
call mb_def_param('stat', null, 'Object', 'Output', 'Y', 'stat');
call mb_def_command(28, 'clear', 'StoredProcedure', 'mb_check');
call mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
call mb_def_param('object', 'p_object', 'Int32', 'Input', 'N', '6');
call mb_def_param('priv', 'p_priv', 'String', 'Input', 'N', 'D');
call mb_def_param('cache', null, 'Object', 'Output', 'Y', 'cache');
call mb_def_command(29, 'info', 'StoredProcedure', 'mb_check');
call mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
call mb_def_param('object', 'p_object', 'Int32', 'Input', 'N', '5');
call mb_def_param('priv', 'p_priv', 'String', 'Input', 'N', 'R');
call mb_def_param('info', null, 'Object', 'Output', 'Y', 'info');
call mb_def_command(29, 'reset', 'StoredProcedure', 'mb_check');
call mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
call mb_def_param('object', 'p_object', 'Int32', 'Input', 'N', '5');
call mb_def_param('priv', 'p_priv', 'String', 'Input', 'N', 'W');
call mb_def_param('reset', null, 'Object', 'Output', 'Y', 'reset');
call mb_def_command(29, 'switch', 'StoredProcedure', 'mb_check');
call mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
call mb_def_param('object', 'p_object', 'Int32', 'Input', 'N', '5');
call mb_def_param('priv', 'p_priv', 'String', 'Input', 'N', 'W');
call mb_def_param('switch', null, 'Object', 'Output', 'Y', 'switch');

call mb_def_command(30, 'stat', 'StoredProcedure', 'mb_log_stat');
call mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
call mb_def_param('start', 'p_start', 'DateTime', 'Input', null, null);
call mb_def_param('end', 'p_end', 'DateTime', 'Input', null, null);
call mb_def_param('user', 'p_user', 'String', 'Input', null, '%');
call mb_def_param('request', 'p_request', 'String', 'Input', null, '%');
call mb_def_command(31, 'list', 'StoredProcedure', 'mb_stat_list');
call mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
call mb_def_param('start', 'p_start', 'DateTime', 'Input', null, null);
call mb_def_param('end', 'p_end', 'DateTime', 'Input', null, null);
call mb_def_param('request', 'p_request', 'String', 'Input', null, '%');
call mb_def_command(31, 'clear', 'StoredProcedure', 'mb_stat_clear');
call mb_def_param('credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits');
call mb_def_param('start', 'p_start', 'DateTime', 'Input', null, null);
call mb_def_param('end', 'p_end', 'DateTime', 'Input', null, null);
call mb_def_param('request', 'p_request', 'String', 'Input', null, '%');

-- Sample commands on obnolia_sample (sample.sql): more rows than a call returns, an output parameter, a
-- transaction, a cached command cleared by items.add, and one only Sample Auditors may execute.
call mb_def_command(44, 'list', 'StoredProcedure', 'items_list');
call mb_def_command(44, 'count', 'StoredProcedure', 'items_count');
call mb_def_param('min_price', 'p_min_price', 'Decimal', 'Input', null, '0');
call mb_def_param('count', 'p_count', 'Int32', 'Output', null, null);
call mb_def_command(44, 'add', 'StoredProcedure', 'items_add');
call mb_def_param('name', 'p_name', 'String', 'Input', null, null);
call mb_def_param('price', 'p_price', 'Decimal', 'Input', null, '0');
call mb_def_param('id', 'p_id', 'Int32', 'Output', null, null);
call mb_def_command(44, 'top', 'StoredProcedure', 'items_top');
call mb_def_param('count', 'p_count', 'Int32', 'Input', null, '10');
update commands set cache = 'Y', cache_triggers = '*.*.sample.demo.items.add'
	where ref_object = (select max(id_object) from objects where type = 8);
call mb_def_command(44, 'secret', 'StoredProcedure', 'items_list');
update objects set ref_acl = id_object where parent = 44 and name = 'secret';
insert into acl (id_acl, id_user, priv)
	select o.id_object, 15, p.priv from objects o cross join privileges p where o.parent = 44 and o.name = 'secret' and p.priv in ('R', 'X');
