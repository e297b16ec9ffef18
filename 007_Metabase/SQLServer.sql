-- The ObnoLia metabase for Microsoft SQL Server: tables, procedures and rows, the same as
-- stubs/mariadb/metabase.sql (the stand-in used where SQL Server can't be had). Run by the metabase
-- wizard (ObnoLia.Metabase.Setup.exe) in the database it creates, batch by batch: a line "go" ends a
-- batch, empty lines are dropped; on SQL Server 2000 varchar(max) becomes varchar(4000). Run again on
-- an existing metabase it keeps the tables and rows and replaces the procedures.
--
-- The metabase is a tree of objects (table objects). Types: 0 solutions area, 1 data sources area,
-- 2 data source, 3 solution, 4 data source reference, 5 connection (login), 6 project, 7 entity,
-- 8 command, 9 parameter, 10 roles area, 11 service, 12 user (role), 13 cache, 14 log, 15 statistics.
-- A named command "ds.login.solution.project.entity.command" is found by name below the solutions area;
-- "*" as ds or login takes the nearest data source reference above the command and the data source's
-- default login. Rights: each object points (ref_acl) at the object whose grants (table acl) apply;
-- the letters are R read, W write, P see permissions, X execute, D delete/clear, A change permissions.
-- A caller's users are the roles the service found him in (AddUserCredits); they are kept per session.

if object_id('objects') is null
create table objects (
	id_object int identity(1, 1) not null primary key,
	parent int null references objects (id_object),
	name varchar(255) not null,
	note varchar(1000) null,
	type int not null,
	url varchar(800) null,
	is_audit char(1) not null default '0',
	is_stat char(1) not null default '0',
	ref_acl int null,
	ref_object int null
)
go
if not exists (select * from sysindexes where name = 'objects_parent')
create index objects_parent on objects (parent, type, name)
go
if object_id('privileges') is null
create table privileges (
	priv char(1) not null primary key,
	ord int not null,
	note varchar(100) not null
)
go
if object_id('acl') is null
create table acl (
	id_acl int not null,
	id_user int not null,
	priv char(1) not null,
	primary key (id_acl, id_user, priv)
)
go
if object_id('datasource') is null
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
)
go
if object_id('commands') is null
create table commands (
	ref_object int not null primary key,
	type varchar(30) not null default 'StoredProcedure',
	text varchar(max) null,
	mapping varchar(max) null,
	start_record int not null default 0,
	max_records int not null default 0,
	cache char(1) null,
	cache_in_memory char(1) not null default 'Y',
	cache_lifetime int not null default 0,
	cache_max_results int not null default 1,
	cache_max_rows int not null default 0,
	cache_triggers varchar(max) null
)
go
if object_id('parameters') is null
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
)
go
if object_id('sessions') is null
create table sessions (
	id_session bigint identity(1, 1) not null primary key,
	created datetime not null
)
go
if object_id('session_users') is null
create table session_users (
	id_session bigint not null,
	id_user int not null,
	primary key (id_session, id_user)
)
go
if object_id('log') is null
create table log (
	id_log bigint identity(1, 1) not null primary key,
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
)
go
if not exists (select * from sysindexes where name = 'log_date')
create index log_date on log (start_date)
go
if object_id('stat') is null
create table stat (
	id_stat bigint identity(1, 1) not null primary key,
	start_date datetime not null,
	request varchar(800) null,
	duration bigint null,
	state varchar(10) null,
	records int null,
	failed int not null default 0,
	cache int not null default 0
)
go
if not exists (select * from sysindexes where name = 'stat_date')
create index stat_date on stat (start_date)
go
-- Procedures and functions are dropped first so that a second run replaces them.
if object_id('mb_part') is not null drop function mb_part
if object_id('mb_parts') is not null drop function mb_parts
if object_id('mb_privs') is not null drop function mb_privs
if object_id('mb_can') is not null drop function mb_can
if object_id('mb_check') is not null drop procedure mb_check
if object_id('mb_find') is not null drop function mb_find
if object_id('mb_find_command') is not null drop function mb_find_command
if object_id('mb_find_login') is not null drop function mb_find_login
if object_id('mb_find_datasource') is not null drop function mb_find_datasource
if object_id('mb_def_command') is not null drop procedure mb_def_command
if object_id('mb_def_param') is not null drop procedure mb_def_param
if object_id('mb_get_roles') is not null drop procedure mb_get_roles
if object_id('mb_add_user_credits') is not null drop procedure mb_add_user_credits
if object_id('mb_remove_user_credits') is not null drop procedure mb_remove_user_credits
if object_id('mb_check_access') is not null drop procedure mb_check_access
if object_id('mb_get_command') is not null drop procedure mb_get_command
if object_id('mb_log') is not null drop procedure mb_log
if object_id('mb_object_list') is not null drop procedure mb_object_list
if object_id('mb_object_info') is not null drop procedure mb_object_info
if object_id('mb_object_privs') is not null drop procedure mb_object_privs
if object_id('mb_object_acl') is not null drop procedure mb_object_acl
if object_id('mb_object_insert') is not null drop procedure mb_object_insert
if object_id('mb_object_update') is not null drop procedure mb_object_update
if object_id('mb_command_info') is not null drop procedure mb_command_info
if object_id('mb_command_update') is not null drop procedure mb_command_update
if object_id('mb_command_insert') is not null drop procedure mb_command_insert
if object_id('mb_parameter_list') is not null drop procedure mb_parameter_list
if object_id('mb_parameter_info') is not null drop procedure mb_parameter_info
if object_id('mb_parameter_update') is not null drop procedure mb_parameter_update
if object_id('mb_parameter_insert') is not null drop procedure mb_parameter_insert
if object_id('mb_datasource_info') is not null drop procedure mb_datasource_info
if object_id('mb_datasource_update') is not null drop procedure mb_datasource_update
if object_id('mb_datasource_insert') is not null drop procedure mb_datasource_insert
if object_id('mb_user_list') is not null drop procedure mb_user_list
if object_id('mb_user_info') is not null drop procedure mb_user_info
if object_id('mb_user_update') is not null drop procedure mb_user_update
if object_id('mb_user_insert') is not null drop procedure mb_user_insert
if object_id('mb_log_stat') is not null drop procedure mb_log_stat
if object_id('mb_stat_list') is not null drop procedure mb_stat_list
if object_id('mb_stat_clear') is not null drop procedure mb_stat_clear
go
-- ---------------------------------------------------------------------------------------------------
-- Helpers
-- ---------------------------------------------------------------------------------------------------

-- The p_index-th (1-based) dot-separated part of p_text, null when there are fewer parts.
create function dbo.mb_part(@p_text varchar(800), @p_index int) returns varchar(800)
as
begin
	declare @v_start int, @v_pos int, @v_index int
	set @v_start = 1
	set @v_index = 1
	while @v_index < @p_index
	begin
		set @v_pos = charindex('.', @p_text, @v_start)
		if @v_pos = 0
			return null
		set @v_start = @v_pos + 1
		set @v_index = @v_index + 1
	end
	set @v_pos = charindex('.', @p_text, @v_start)
	if @v_pos = 0
		return substring(@p_text, @v_start, 800)
	return substring(@p_text, @v_start, @v_pos - @v_start)
end
go
create function dbo.mb_parts(@p_text varchar(800)) returns int
as
begin
	return datalength(@p_text) - datalength(replace(@p_text, '.', '')) + 1
end
go
-- The caller's privilege letters on an ACL, in the order of table privileges.
create function dbo.mb_privs(@p_credits bigint, @p_acl int) returns varchar(10)
as
begin
	declare @v_result varchar(10)
	select @v_result =
			max(case when a.priv = 'R' then 'R' else '' end) +
			max(case when a.priv = 'W' then 'W' else '' end) +
			max(case when a.priv = 'P' then 'P' else '' end) +
			max(case when a.priv = 'X' then 'X' else '' end) +
			max(case when a.priv = 'D' then 'D' else '' end) +
			max(case when a.priv = 'A' then 'A' else '' end)
		from acl a join session_users s on s.id_user = a.id_user
		where a.id_acl = @p_acl and s.id_session = @p_credits
	return coalesce(@v_result, '')
end
go
-- '1' when the caller holds the privilege on the object, else '0'.
create function dbo.mb_can(@p_credits bigint, @p_object int, @p_priv char(1)) returns char(1)
as
begin
	declare @v_acl int
	set @v_acl = (select ref_acl from objects where id_object = @p_object)
	if @v_acl is null or charindex(@p_priv, dbo.mb_privs(@p_credits, @v_acl)) = 0
		return '0'
	return '1'
end
go
-- Raises an error and returns 1 when the caller lacks the privilege; callers return on a non-zero result.
create procedure mb_check @p_credits bigint, @p_object int, @p_priv char(1)
as
begin
	if dbo.mb_can(@p_credits, @p_object, @p_priv) = '0'
	begin
		raiserror('Insufficient privileges.', 16, 1)
		return 1
	end
	return 0
end
go
-- The object a path "ds.login.solution[.project[.entity[.command]]]" names at p_level (2 solution,
-- 3 project, 4 entity, 5 command); the path must have exactly p_level + 1 parts.
create function dbo.mb_find(@p_path varchar(800), @p_level int) returns int
as
begin
	declare @v_id int, @v_level int
	set @v_level = 2
	if @p_path is null or @p_level < 2 or @p_level > 5 or dbo.mb_parts(@p_path) <> @p_level + 1
		return null
	select @v_id = min(o.id_object)
		from objects o join objects r on r.id_object = o.parent
		where r.type = 0 and o.type = 3 and o.name = dbo.mb_part(@p_path, 3)
	while @v_id is not null and @v_level < @p_level
	begin
		set @v_level = @v_level + 1
		select @v_id = min(id_object) from objects
			where parent = @v_id and name = dbo.mb_part(@p_path, @v_level + 1)
				and type = case @v_level when 3 then 6 when 4 then 7 else 8 end
	end
	return @v_id
end
go
-- The command a request string names; an entity whose url is set stands for the entity it names.
create function dbo.mb_find_command(@p_request varchar(800)) returns int
as
begin
	declare @v_id int, @v_url varchar(800)
	set @v_id = dbo.mb_find(@p_request, 5)
	if @v_id is null and dbo.mb_parts(@p_request) = 6
	begin
		set @v_url = (select url from objects
			where id_object = dbo.mb_find(substring(@p_request, 1, datalength(@p_request) - datalength(dbo.mb_part(@p_request, 6)) - 1), 4))
		if @v_url is not null and datalength(ltrim(rtrim(@v_url))) > 0
			set @v_id = dbo.mb_find(ltrim(rtrim(@v_url)) + '.' + dbo.mb_part(@p_request, 6), 5)
	end
	return @v_id
end
go
-- The login (type 5) a request "ds.login.solution[.project[.entity]]" names: Explorer's connection test, which
-- names no command.
create function dbo.mb_find_login(@p_request varchar(800)) returns int
as
begin
	return (select min(l.id_object)
		from objects r join objects l on l.parent = r.id_object
		where r.parent = dbo.mb_find(@p_request, dbo.mb_parts(@p_request) - 1) and r.type = 4 and r.name = dbo.mb_part(@p_request, 1)
			and l.type = 5 and l.name = dbo.mb_part(@p_request, 2))
end
go
-- The nearest data source reference (type 4) at or above the object, by name unless p_name is '*'.
create function dbo.mb_find_datasource(@p_object int, @p_name varchar(255)) returns int
as
begin
	declare @v_id int, @v_object int
	set @v_object = @p_object
	while @v_object is not null
	begin
		select @v_id = min(id_object) from objects
			where parent = @v_object and type = 4 and (@p_name = '*' or name = @p_name)
		if @v_id is not null
			return @v_id
		set @v_object = (select parent from objects where id_object = @v_object)
	end
	return null
end
go
-- Rows of the metabase itself: a command (type 8) under an entity, and a parameter (type 9) of the command
-- added last.
create procedure mb_def_command @p_entity int, @p_name varchar(255), @p_type varchar(30), @p_text varchar(4000)
as
begin
	insert into objects (parent, name, type, ref_acl) select @p_entity, @p_name, 8, ref_acl from objects where id_object = @p_entity
	insert into commands (ref_object, type, text) values (scope_identity(), @p_type, @p_text)
end
go
create procedure mb_def_param @p_name varchar(255), @p_s_name varchar(255), @p_type varchar(30), @p_direction varchar(30), @p_sys_value char(1), @p_default varchar(4000)
as
begin
	declare @v_command int
	set @v_command = (select max(id_object) from objects where type = 8)
	insert into objects (parent, name, type, ref_acl) select @v_command, @p_name, 9, ref_acl from objects where id_object = @v_command
	insert into parameters (ref_object, s_name, type, direction, sys_value, default_value) values (scope_identity(), @p_s_name, @p_type, @p_direction, @p_sys_value, @p_default)
end
go
-- ---------------------------------------------------------------------------------------------------
-- Commands of the service (profile ProviderProfiles/Profile[@Name='SQL'] in ObnoLia.exe.config)
-- ---------------------------------------------------------------------------------------------------

create procedure mb_get_roles
as
begin
	select name from objects where type = 12 order by name
end
go
-- Opens a session (p_id_session null) or adds to one; p_user_credits holds role names, each ended by ';'.
create procedure mb_add_user_credits @p_id_session bigint, @p_user_credits varchar(2000), @p_result bigint output
as
begin
	declare @v_rest varchar(2000), @v_pos int
	set @v_rest = coalesce(@p_user_credits, '')
	if @p_id_session is null
	begin
		insert into sessions (created) values (getdate())
		set @p_result = scope_identity()
	end
	else
		set @p_result = @p_id_session
	while datalength(@v_rest) > 0
	begin
		set @v_pos = charindex(';', @v_rest)
		if @v_pos = 0
			set @v_pos = datalength(@v_rest) + 1
		insert into session_users (id_session, id_user)
			select @p_result, o.id_object from objects o
				where o.type = 12 and o.name = substring(@v_rest, 1, @v_pos - 1)
					and not exists (select 1 from session_users s where s.id_session = @p_result and s.id_user = o.id_object)
		set @v_rest = substring(@v_rest, @v_pos + 1, 2000)
	end
end
go
create procedure mb_remove_user_credits @p_id_session bigint
as
begin
	delete from session_users where id_session = @p_id_session
	delete from sessions where id_session = @p_id_session
end
go
create procedure mb_check_access @p_param_string varchar(800), @p_id_credits bigint, @p_result varchar(1) output
as
begin
	set @p_result = dbo.mb_can(@p_id_credits, coalesce(dbo.mb_find_command(@p_param_string), dbo.mb_find_login(@p_param_string)), 'X')
end
go
-- The definition of a named command for a session: outs describe where and how it runs, rows its parameters.
-- A command whose url names another command runs that command's definition under its own rights. A login's
-- name opens its data source with no command. Audit and statistics are on ('Y') when the flag ('1') is set on
-- the command, an object above it or one of the caller's users.
create procedure mb_get_command @p_id_credits bigint, @p_param_string varchar(800),
	@p_provider varchar(255) output, @p_connection varchar(3000) output, @p_user_keys varchar(1000) output, @p_mapping varchar(max) output,
	@p_command_text varchar(max) output, @p_command_type varchar(30) output, @p_audit varchar(1) output, @p_stat varchar(1) output,
	@p_impersonate varchar(1) output, @p_cache varchar(1) output, @p_cache_in_memory varchar(1) output,
	@p_min_lifetime int output, @p_max_lifetime int output, @p_min_access_timeout int output, @p_max_access_timeout int output,
	@p_min_timeout int output, @p_max_timeout int output, @p_min_records_per_call int output, @p_max_records_per_call int output,
	@p_max_records int output, @p_min_reader_timeout int output, @p_max_reader_timeout int output, @p_start_record int output,
	@p_cache_lifetime int output, @p_max_cached_results int output, @p_max_cached_rows int output, @p_cache_triggers varchar(max) output
as
begin
	declare @v_command int, @v_definition int, @v_ref int, @v_datasource int, @v_login varchar(1000), @v_url varchar(800), @v_object int
	set @v_command = coalesce(dbo.mb_find_command(@p_param_string), dbo.mb_find_login(@p_param_string))
	if dbo.mb_can(@p_id_credits, @v_command, 'X') = '1'
	begin
		set @v_definition = @v_command
		set @v_url = (select url from objects where id_object = @v_command)
		if @v_url is not null and datalength(ltrim(rtrim(@v_url))) > 0
			set @v_definition = coalesce(dbo.mb_find(ltrim(rtrim(@v_url)), 5), @v_command)
		set @v_ref = dbo.mb_find_datasource(@v_definition, dbo.mb_part(@p_param_string, 1))
		set @v_datasource = (select ref_object from objects where id_object = @v_ref)
		if dbo.mb_part(@p_param_string, 2) = '*'
			set @v_login = (select default_login from datasource where ref_object = @v_datasource)
		else
			set @v_login = (select min(url) from objects where parent = @v_ref and type = 5 and name = dbo.mb_part(@p_param_string, 2))
		select @p_provider = d.provider,
				@p_connection = case when @v_login is null or datalength(@v_login) = 0 then d.connection else d.connection + ';' + @v_login end,
				@p_user_keys = d.overridable_keys, @p_impersonate = d.impersonate,
				@p_min_lifetime = nullif(d.min_lifetime, -1), @p_max_lifetime = nullif(d.max_lifetime, 0),
				@p_min_access_timeout = nullif(d.min_access_timeout, -1), @p_max_access_timeout = nullif(d.max_access_timeout, 0),
				@p_min_timeout = nullif(d.min_timeout, -1), @p_max_timeout = nullif(d.max_timeout, 0),
				@p_min_records_per_call = nullif(d.min_records_per_call, -1), @p_max_records_per_call = nullif(d.max_records_per_call, 0),
				@p_min_reader_timeout = nullif(d.min_reader_timeout, -1), @p_max_reader_timeout = nullif(d.max_reader_timeout, 0),
				@p_max_records = nullif(d.max_records, 0)
			from datasource d where d.ref_object = @v_datasource
		select @p_mapping = c.mapping, @p_command_text = c.text, @p_command_type = c.type, @p_cache = c.cache,
				@p_cache_in_memory = c.cache_in_memory, @p_start_record = c.start_record,
				@p_max_records = coalesce(nullif(c.max_records, 0), @p_max_records), @p_cache_lifetime = c.cache_lifetime,
				@p_max_cached_results = c.cache_max_results, @p_max_cached_rows = c.cache_max_rows,
				@p_cache_triggers = replace(c.cache_triggers, char(10), ';')
			from commands c where c.ref_object = @v_definition
		select @p_audit = case when o.is_audit = '1' or exists (select 1 from session_users s join objects u on u.id_object = s.id_user
					where s.id_session = @p_id_credits and u.is_audit = '1') then 'Y' else 'N' end,
				@p_stat = case when o.is_stat = '1' or exists (select 1 from session_users s join objects u on u.id_object = s.id_user
					where s.id_session = @p_id_credits and u.is_stat = '1') then 'Y' else 'N' end,
				@v_object = o.parent
			from objects o where o.id_object = @v_command
		while @v_object is not null
			select @p_audit = case when is_audit = '1' then 'Y' else @p_audit end, @p_stat = case when is_stat = '1' then 'Y' else @p_stat end,
					@v_object = parent
				from objects where id_object = @v_object
	end
	select p.s_name, o.name, p.type as param_type, p.direction, p.default_value, p.p_size as param_size, p.scale, p.prec,
			p.sys_value, case when o.is_audit = '1' then 'Y' else 'N' end as is_audit,
			case when charindex('X', dbo.mb_privs(@p_id_credits, o.ref_acl)) > 0 then 'Y' else 'N' end as acl
		from objects o join parameters p on p.ref_object = o.id_object
		where o.parent = @v_definition and o.type = 9
		order by o.id_object
end
go
-- p_mode 1: statistics record, 0: log record, 2: both.
create procedure mb_log @p_id bigint, @p_start_date datetime, @p_time bigint, @p_usr varchar(100), @p_request varchar(800),
	@p_params varchar(2500), @p_message varchar(500), @p_text varchar(1000), @p_roles varchar(500), @p_state varchar(10),
	@p_records int, @p_columns int, @p_result varchar(2500), @p_cache int, @p_mode int
as
begin
	if @p_mode = 1 or @p_mode = 2
		insert into stat (start_date, request, duration, state, records, failed, cache)
			values (@p_start_date, @p_request, @p_time, @p_state, @p_records,
				case when @p_message is null then 0 else 1 end, coalesce(@p_cache, 0))
	if @p_mode = 0 or @p_mode = 2
		insert into log (id_request, start_date, duration, usr, request, params, message, text, roles, state, records, cols, result, cache, mode)
			values (@p_id, @p_start_date, @p_time, @p_usr, @p_request, @p_params, @p_message, @p_text, @p_roles, @p_state, @p_records, @p_columns, @p_result, @p_cache, @p_mode)
end
go
-- ---------------------------------------------------------------------------------------------------
-- Commands Explorer sends on "*.*.obnolia" (solution obnolia, project metabase); p_credits is the system
-- value "credits" of the caller's session. Reads leave out what the caller may not read (R, P for the
-- permissions); changes without the right fail with "Insufficient privileges.".
-- ---------------------------------------------------------------------------------------------------

create procedure mb_object_list @p_credits bigint, @p_object int
as
begin
	declare @v_log char(1), @v_stat char(1), @v_cache char(1)
	set @v_log = dbo.mb_can(@p_credits, 7, 'W')
	set @v_stat = dbo.mb_can(@p_credits, 8, 'W')
	set @v_cache = dbo.mb_can(@p_credits, 6, 'W')
	select o.id_object, o.name, o.note, o.type, o.url, o.is_audit, o.is_stat, dbo.mb_privs(@p_credits, o.ref_acl) as priv_str,
			@v_log as log_access, @v_stat as stat_access, @v_cache as cache_access, o.ref_acl, o.ref_object, c.mapping
		from objects o left join commands c on c.ref_object = o.id_object
		where (o.parent = @p_object or (@p_object is null and o.parent is null)) and o.type <> 12
			and datalength(dbo.mb_privs(@p_credits, o.ref_acl)) > 0
		order by o.type, o.name
end
go
create procedure mb_object_info @p_credits bigint, @p_object int
as
begin
	select o.id_object, o.name, o.note, o.type, o.url, o.is_audit, o.is_stat, dbo.mb_privs(@p_credits, o.ref_acl) as priv_str,
			dbo.mb_can(@p_credits, 7, 'W') as log_access, dbo.mb_can(@p_credits, 8, 'W') as stat_access, dbo.mb_can(@p_credits, 6, 'W') as cache_access,
			o.ref_acl, o.ref_object
		from objects o where o.id_object = @p_object and dbo.mb_can(@p_credits, o.id_object, 'R') = '1'
end
go
-- Every user with every privilege; priv is the ACL's id where the user holds the privilege.
create procedure mb_object_privs @p_credits bigint, @p_object int
as
begin
	select u.id_object as id_user, u.name, u.note, p.priv as priv_name, p.note as priv_note, a.id_acl as priv
		from objects o
			cross join objects u
			cross join privileges p
			left join acl a on a.id_acl = o.ref_acl and a.id_user = u.id_object and a.priv = p.priv
		where o.id_object = @p_object and u.type = 12 and dbo.mb_can(@p_credits, o.id_object, 'P') = '1'
		order by u.name, u.id_object, p.ord
end
go
-- p_acl: "id_user;PRIVS|id_user;PRIVS"; the object gets its own ACL. p_result: the caller's new privileges.
create procedure mb_object_acl @p_credits bigint, @p_object int, @p_acl varchar(4000), @p_result varchar(10) output
as
begin
	declare @v_rest varchar(4000), @v_item varchar(4000), @v_pos int, @v_rc int
	set @v_rest = coalesce(@p_acl, '')
	exec @v_rc = mb_check @p_credits, @p_object, 'A'
	if @v_rc <> 0 return 1
	delete from acl where id_acl = @p_object
	update objects set ref_acl = @p_object where id_object = @p_object
	while datalength(@v_rest) > 0
	begin
		set @v_pos = charindex('|', @v_rest)
		if @v_pos = 0
			set @v_pos = datalength(@v_rest) + 1
		set @v_item = substring(@v_rest, 1, @v_pos - 1)
		set @v_rest = substring(@v_rest, @v_pos + 1, 4000)
		set @v_pos = charindex(';', @v_item)
		if @v_pos > 1
			insert into acl (id_acl, id_user, priv)
				select @p_object, u.id_object, p.priv from objects u cross join privileges p
					where u.id_object = cast(substring(@v_item, 1, @v_pos - 1) as int) and u.type = 12
						and charindex(p.priv, substring(@v_item, @v_pos + 1, 4000)) > 0
						and not exists (select 1 from acl a where a.id_acl = @p_object and a.id_user = u.id_object and a.priv = p.priv)
	end
	set @p_result = dbo.mb_privs(@p_credits, @p_object)
end
go
-- The new object's type follows from its parent (a data source reference when p_ref_object is given).
create procedure mb_object_insert @p_credits bigint, @p_parent int, @p_ref_object int, @p_name varchar(255), @p_note varchar(1000),
	@p_url varchar(800), @p_audit char(1), @p_stat char(1), @p_result int output
as
begin
	declare @v_type int, @v_rc int
	exec @v_rc = mb_check @p_credits, @p_parent, 'W'
	if @v_rc <> 0 return 1
	select @v_type = case when @p_ref_object is not null then 4 when type = 0 then 3 when type = 3 then 6 when type = 6 then 7
			when type = 4 then 5 end
		from objects where id_object = @p_parent
	if @v_type is null
	begin
		raiserror('This object can not be added here.', 16, 1)
		return 1
	end
	insert into objects (parent, name, note, type, url, is_audit, is_stat, ref_acl, ref_object)
		select @p_parent, @p_name, @p_note, @v_type, @p_url, coalesce(@p_audit, '0'), coalesce(@p_stat, '0'), ref_acl, @p_ref_object
			from objects where id_object = @p_parent
	set @p_result = scope_identity()
end
go
-- The audit and statistics flags change only for a caller who may write the log / statistics objects.
create procedure mb_object_update @p_credits bigint, @p_object int, @p_name varchar(255), @p_note varchar(1000),
	@p_url varchar(800), @p_audit char(1), @p_stat char(1)
as
begin
	declare @v_rc int
	exec @v_rc = mb_check @p_credits, @p_object, 'W'
	if @v_rc <> 0 return 1
	update objects set name = @p_name, note = @p_note, url = @p_url,
			is_audit = case when dbo.mb_can(@p_credits, 7, 'W') = '1' then coalesce(@p_audit, '0') else is_audit end,
			is_stat = case when dbo.mb_can(@p_credits, 8, 'W') = '1' then coalesce(@p_stat, '0') else is_stat end
		where id_object = @p_object
	return 0
end
go
create procedure mb_command_info @p_credits bigint, @p_command int
as
begin
	select o.id_object, o.name, o.note, o.url, o.is_audit, o.is_stat, dbo.mb_privs(@p_credits, o.ref_acl) as priv_str,
			dbo.mb_can(@p_credits, 7, 'W') as log_access, dbo.mb_can(@p_credits, 8, 'W') as stat_access, dbo.mb_can(@p_credits, 6, 'W') as cache_access,
			o.ref_acl, o.ref_object, c.type, c.text, c.mapping, c.start_record, c.max_records, c.cache, c.cache_in_memory,
			c.cache_lifetime, c.cache_max_results, c.cache_max_rows, c.cache_triggers
		from objects o join commands c on c.ref_object = o.id_object
		where o.id_object = @p_command and dbo.mb_can(@p_credits, o.id_object, 'R') = '1'
end
go
create procedure mb_command_update @p_credits bigint, @p_command int, @p_name varchar(255), @p_note varchar(1000), @p_url varchar(800),
	@p_audit char(1), @p_stat char(1), @p_type varchar(30), @p_text varchar(max), @p_mapping varchar(max), @p_start_record int,
	@p_max_records int, @p_cached char(1), @p_cache_in_memory char(1), @p_cache_lifetime int, @p_max_cached_results int,
	@p_max_cached_rows int, @p_cache_triggers varchar(max)
as
begin
	declare @v_rc int
	exec @v_rc = mb_object_update @p_credits, @p_command, @p_name, @p_note, @p_url, @p_audit, @p_stat
	if @v_rc <> 0 return 1
	update commands set type = coalesce(@p_type, 'StoredProcedure'), text = @p_text, mapping = @p_mapping,
			start_record = coalesce(@p_start_record, 0), max_records = coalesce(@p_max_records, 0), cache = @p_cached,
			cache_in_memory = coalesce(@p_cache_in_memory, 'Y'), cache_lifetime = coalesce(@p_cache_lifetime, 0),
			cache_max_results = coalesce(@p_max_cached_results, 1), cache_max_rows = coalesce(@p_max_cached_rows, 0),
			cache_triggers = @p_cache_triggers
		where ref_object = @p_command
end
go
create procedure mb_command_insert @p_credits bigint, @p_parent int, @p_name varchar(255), @p_note varchar(1000), @p_url varchar(800),
	@p_audit char(1), @p_stat char(1), @p_type varchar(30), @p_text varchar(max), @p_mapping varchar(max), @p_start_record int,
	@p_max_records int, @p_cached char(1), @p_cache_in_memory char(1), @p_cache_lifetime int, @p_max_cached_results int,
	@p_max_cached_rows int, @p_cache_triggers varchar(max), @p_result int output
as
begin
	declare @v_rc int
	exec @v_rc = mb_check @p_credits, @p_parent, 'W'
	if @v_rc <> 0 return 1
	if not exists (select 1 from objects where id_object = @p_parent and type = 7)
	begin
		raiserror('A command is added to an entity.', 16, 1)
		return 1
	end
	insert into objects (parent, name, note, type, url, is_audit, is_stat, ref_acl)
		select @p_parent, @p_name, @p_note, 8, @p_url, coalesce(@p_audit, '0'), coalesce(@p_stat, '0'), ref_acl from objects where id_object = @p_parent
	set @p_result = scope_identity()
	insert into commands (ref_object, type, text, mapping, start_record, max_records, cache, cache_in_memory, cache_lifetime,
			cache_max_results, cache_max_rows, cache_triggers)
		values (@p_result, coalesce(@p_type, 'StoredProcedure'), @p_text, @p_mapping, coalesce(@p_start_record, 0), coalesce(@p_max_records, 0),
			@p_cached, coalesce(@p_cache_in_memory, 'Y'), coalesce(@p_cache_lifetime, 0), coalesce(@p_max_cached_results, 1),
			coalesce(@p_max_cached_rows, 0), @p_cache_triggers)
end
go
create procedure mb_parameter_list @p_credits bigint, @p_command int
as
begin
	select o.id_object, o.name, o.note, o.url, o.is_audit, o.is_stat, dbo.mb_privs(@p_credits, o.ref_acl) as priv_str,
			dbo.mb_can(@p_credits, 7, 'W') as log_access, o.ref_acl, o.ref_object,
			p.s_name, p.type, p.direction, p.default_value, p.p_size, p.scale, p.prec, p.sys_value
		from objects o join parameters p on p.ref_object = o.id_object
		where o.parent = @p_command and o.type = 9 and dbo.mb_can(@p_credits, @p_command, 'R') = '1'
		order by o.id_object
end
go
create procedure mb_parameter_info @p_credits bigint, @p_parameter int
as
begin
	select o.id_object, o.name, o.note, o.url, o.is_audit, dbo.mb_privs(@p_credits, o.ref_acl) as priv_str,
			dbo.mb_can(@p_credits, 7, 'W') as log_access, o.ref_acl, o.ref_object,
			p.s_name, p.type, p.direction, p.default_value, p.p_size, p.scale, p.prec, p.sys_value
		from objects o join parameters p on p.ref_object = o.id_object
		where o.id_object = @p_parameter and dbo.mb_can(@p_credits, o.id_object, 'R') = '1'
end
go
create procedure mb_parameter_update @p_credits bigint, @p_parameter int, @p_name varchar(255), @p_note varchar(1000), @p_audit char(1),
	@p_default_value varchar(4000), @p_s_name varchar(255), @p_type varchar(30), @p_direction varchar(30), @p_size int, @p_scale int,
	@p_prec int, @p_sys_value char(1)
as
begin
	declare @v_url varchar(800), @v_rc int
	set @v_url = (select url from objects where id_object = @p_parameter)
	exec @v_rc = mb_object_update @p_credits, @p_parameter, @p_name, @p_note, @v_url, @p_audit, null
	if @v_rc <> 0 return 1
	update parameters set default_value = @p_default_value, s_name = @p_s_name, type = coalesce(@p_type, 'String'),
			direction = coalesce(@p_direction, 'Input'), p_size = coalesce(@p_size, 0), scale = coalesce(@p_scale, 0),
			prec = coalesce(@p_prec, 0), sys_value = @p_sys_value
		where ref_object = @p_parameter
end
go
create procedure mb_parameter_insert @p_credits bigint, @p_parent int, @p_name varchar(255), @p_note varchar(1000), @p_audit char(1),
	@p_default_value varchar(4000), @p_s_name varchar(255), @p_type varchar(30), @p_direction varchar(30), @p_size int, @p_scale int,
	@p_prec int, @p_sys_value char(1), @p_result int output
as
begin
	declare @v_rc int
	exec @v_rc = mb_check @p_credits, @p_parent, 'W'
	if @v_rc <> 0 return 1
	if not exists (select 1 from objects where id_object = @p_parent and type = 8)
	begin
		raiserror('A parameter is added to a command.', 16, 1)
		return 1
	end
	insert into objects (parent, name, note, type, is_audit, ref_acl)
		select @p_parent, @p_name, @p_note, 9, coalesce(@p_audit, '0'), ref_acl from objects where id_object = @p_parent
	set @p_result = scope_identity()
	insert into parameters (ref_object, s_name, type, direction, default_value, p_size, scale, prec, sys_value)
		values (@p_result, @p_s_name, coalesce(@p_type, 'String'), coalesce(@p_direction, 'Input'), @p_default_value, coalesce(@p_size, 0),
			coalesce(@p_scale, 0), coalesce(@p_prec, 0), @p_sys_value)
end
go
create procedure mb_datasource_info @p_credits bigint, @p_datasource int
as
begin
	select o.id_object, o.name, o.note, o.type, o.url, o.is_audit, o.is_stat, dbo.mb_privs(@p_credits, o.ref_acl) as priv_str,
			dbo.mb_can(@p_credits, 7, 'W') as log_access, dbo.mb_can(@p_credits, 8, 'W') as stat_access, o.ref_acl, o.ref_object,
			d.provider, d.connection, d.default_login, d.overridable_keys, d.impersonate, d.min_timeout, d.max_timeout,
			d.min_access_timeout, d.max_access_timeout, d.min_lifetime, d.max_lifetime, d.min_records_per_call,
			d.max_records_per_call, d.max_records, d.min_reader_timeout, d.max_reader_timeout
		from objects o join datasource d on d.ref_object = o.id_object
		where o.id_object = @p_datasource and dbo.mb_can(@p_credits, o.id_object, 'R') = '1'
end
go
create procedure mb_datasource_update @p_credits bigint, @p_datasource int, @p_name varchar(255), @p_note varchar(1000), @p_url varchar(800),
	@p_audit char(1), @p_stat char(1), @p_connection varchar(2000), @p_provider varchar(255), @p_user_keys varchar(1000),
	@p_login varchar(1000), @p_impersonate char(1), @p_min_timeout int, @p_max_timeout int, @p_min_access_timeout int,
	@p_max_access_timeout int, @p_min_lifetime int, @p_max_lifetime int, @p_min_records_per_call int, @p_max_records_per_call int,
	@p_max_records int, @p_min_reader_timeout int, @p_max_reader_timeout int
as
begin
	declare @v_rc int
	exec @v_rc = mb_object_update @p_credits, @p_datasource, @p_name, @p_note, @p_url, @p_audit, @p_stat
	if @v_rc <> 0 return 1
	update datasource set connection = @p_connection, provider = @p_provider, overridable_keys = @p_user_keys, default_login = @p_login,
			impersonate = coalesce(@p_impersonate, 'N'), min_timeout = coalesce(@p_min_timeout, -1), max_timeout = coalesce(@p_max_timeout, 0),
			min_access_timeout = coalesce(@p_min_access_timeout, -1), max_access_timeout = coalesce(@p_max_access_timeout, 0),
			min_lifetime = coalesce(@p_min_lifetime, -1), max_lifetime = coalesce(@p_max_lifetime, 0),
			min_records_per_call = coalesce(@p_min_records_per_call, -1), max_records_per_call = coalesce(@p_max_records_per_call, 0),
			max_records = coalesce(@p_max_records, 0), min_reader_timeout = coalesce(@p_min_reader_timeout, -1),
			max_reader_timeout = coalesce(@p_max_reader_timeout, 0)
		where ref_object = @p_datasource
end
go
-- Without a parent the data source goes to the data sources area.
create procedure mb_datasource_insert @p_credits bigint, @p_parent int, @p_name varchar(255), @p_note varchar(1000), @p_url varchar(800),
	@p_audit char(1), @p_stat char(1), @p_connection varchar(2000), @p_provider varchar(255), @p_user_keys varchar(1000),
	@p_login varchar(1000), @p_impersonate char(1), @p_min_timeout int, @p_max_timeout int, @p_min_access_timeout int,
	@p_max_access_timeout int, @p_min_lifetime int, @p_max_lifetime int, @p_min_records_per_call int, @p_max_records_per_call int,
	@p_max_records int, @p_min_reader_timeout int, @p_max_reader_timeout int, @p_result int output
as
begin
	declare @v_parent int, @v_rc int
	set @v_parent = @p_parent
	if @v_parent is null
		set @v_parent = (select min(id_object) from objects where type = 1)
	exec @v_rc = mb_check @p_credits, @v_parent, 'W'
	if @v_rc <> 0 return 1
	if not exists (select 1 from objects where id_object = @v_parent and type = 1)
	begin
		raiserror('A data source is added to the data sources.', 16, 1)
		return 1
	end
	insert into objects (parent, name, note, type, url, is_audit, is_stat, ref_acl)
		select @v_parent, @p_name, @p_note, 2, @p_url, coalesce(@p_audit, '0'), coalesce(@p_stat, '0'), ref_acl from objects where id_object = @v_parent
	set @p_result = scope_identity()
	insert into datasource (ref_object) values (@p_result)
	update datasource set connection = @p_connection, provider = @p_provider, overridable_keys = @p_user_keys, default_login = @p_login,
			impersonate = coalesce(@p_impersonate, 'N'), min_timeout = coalesce(@p_min_timeout, -1), max_timeout = coalesce(@p_max_timeout, 0),
			min_access_timeout = coalesce(@p_min_access_timeout, -1), max_access_timeout = coalesce(@p_max_access_timeout, 0),
			min_lifetime = coalesce(@p_min_lifetime, -1), max_lifetime = coalesce(@p_max_lifetime, 0),
			min_records_per_call = coalesce(@p_min_records_per_call, -1), max_records_per_call = coalesce(@p_max_records_per_call, 0),
			max_records = coalesce(@p_max_records, 0), min_reader_timeout = coalesce(@p_min_reader_timeout, -1),
			max_reader_timeout = coalesce(@p_max_reader_timeout, 0)
		where ref_object = @p_result
end
go
create procedure mb_user_list @p_credits bigint
as
begin
	select o.id_object, o.name, o.note, o.type, o.url, o.is_audit, o.is_stat, dbo.mb_privs(@p_credits, o.ref_acl) as priv_str,
			dbo.mb_can(@p_credits, 7, 'W') as log_access, dbo.mb_can(@p_credits, 8, 'W') as stat_access, dbo.mb_can(@p_credits, 6, 'W') as cache_access,
			o.ref_acl, o.ref_object
		from objects o
		where o.type = 12 and datalength(dbo.mb_privs(@p_credits, o.ref_acl)) > 0
		order by o.name
end
go
create procedure mb_user_info @p_credits bigint, @p_user int
as
begin
	select o.id_object, o.name, o.note, o.type, o.url, o.is_audit, o.is_stat, dbo.mb_privs(@p_credits, o.ref_acl) as priv_str,
			dbo.mb_can(@p_credits, 7, 'W') as log_access, dbo.mb_can(@p_credits, 8, 'W') as stat_access, o.ref_acl, o.ref_object
		from objects o where o.id_object = @p_user and o.type = 12 and dbo.mb_can(@p_credits, o.id_object, 'R') = '1'
end
go
create procedure mb_user_update @p_credits bigint, @p_user int, @p_name varchar(255), @p_note varchar(1000), @p_audit char(1), @p_stat char(1)
as
begin
	declare @v_url varchar(800)
	set @v_url = (select url from objects where id_object = @p_user)
	exec mb_object_update @p_credits, @p_user, @p_name, @p_note, @v_url, @p_audit, @p_stat
end
go
-- Users go to the roles area.
create procedure mb_user_insert @p_credits bigint, @p_name varchar(255), @p_note varchar(1000), @p_audit char(1), @p_stat char(1), @p_result int output
as
begin
	declare @v_parent int, @v_rc int
	set @v_parent = (select min(id_object) from objects where type = 10)
	exec @v_rc = mb_check @p_credits, @v_parent, 'W'
	if @v_rc <> 0 return 1
	insert into objects (parent, name, note, type, is_audit, is_stat, ref_acl)
		select @v_parent, @p_name, @p_note, 12, coalesce(@p_audit, '0'), coalesce(@p_stat, '0'), ref_acl from objects where id_object = @v_parent
	set @p_result = scope_identity()
end
go
-- Audited requests per user and request between two days (patterns with % and _).
create procedure mb_log_stat @p_credits bigint, @p_start datetime, @p_end datetime, @p_user varchar(100), @p_request varchar(800)
as
begin
	select usr as [user], request, count(*) as count,
			sum(case when state like '%C%' then 1 else 0 end) as canceled,
			sum(case when message is null then 0 else 1 end) as errors,
			sum(duration) as duration, min(start_date) as first_date, max(start_date) as last_date
		from log
		where start_date >= @p_start and start_date < dateadd(day, 1, @p_end)
			and coalesce(usr, '') like coalesce(@p_user, '%') and coalesce(request, '') like coalesce(@p_request, '%')
			and dbo.mb_can(@p_credits, 7, 'R') = '1'
		group by usr, request
		order by usr, request
end
go
-- Statistics per request between two days.
create procedure mb_stat_list @p_credits bigint, @p_start datetime, @p_end datetime, @p_request varchar(800)
as
begin
	select request, count(*) as count, sum(failed) as failed,
			sum(case when state like '%C%' then 1 else 0 end) as canceled, sum(cache) as cached,
			sum(duration) as duration, min(duration) as min_duration, max(duration) as max_duration
		from stat
		where start_date >= @p_start and start_date < dateadd(day, 1, @p_end)
			and coalesce(request, '') like coalesce(@p_request, '%') and dbo.mb_can(@p_credits, 8, 'R') = '1'
		group by request
		order by request
end
go
create procedure mb_stat_clear @p_credits bigint, @p_start datetime, @p_end datetime, @p_request varchar(800)
as
begin
	declare @v_rc int
	exec @v_rc = mb_check @p_credits, 8, 'D'
	if @v_rc <> 0 return 1
	delete from stat
		where start_date >= @p_start and start_date < dateadd(day, 1, @p_end)
			and coalesce(request, '') like coalesce(@p_request, '%')
end
go
-- ---------------------------------------------------------------------------------------------------
-- Rows (only into a new metabase). The sample solution of the stand-in (obnolia_sample) is left out.
-- ---------------------------------------------------------------------------------------------------

if not exists (select * from privileges)
begin
	insert into privileges (priv, ord, note) values ('R', 1, 'Read')
	insert into privileges (priv, ord, note) values ('W', 2, 'Write')
	insert into privileges (priv, ord, note) values ('P', 3, 'Permissions')
	insert into privileges (priv, ord, note) values ('X', 4, 'Execute')
	insert into privileges (priv, ord, note) values ('D', 5, 'Delete')
	insert into privileges (priv, ord, note) values ('A', 6, 'Administer')

	-- Areas, the metabase as data source (ref_object 2, which the wizard updates), the service's objects.
	set identity_insert objects on
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (1, null, 'Data Sources', null, 1, 1, null)
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (2, 1, 'Metabase', 'The metabase itself', 2, 1, null)
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (3, null, 'Solutions', null, 0, 3, null)
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (4, null, 'Roles', null, 10, 4, null)
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (5, null, 'Service', null, 11, 5, null)
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (6, 5, 'Cache', null, 13, 5, null)
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (7, 5, 'Log', null, 14, 5, null)
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (8, 5, 'Statistics', null, 15, 5, null)

	-- Users are roles: the service gives a caller those its profile finds him in (Map/Role, Windows groups).
	insert into objects (id_object, parent, name, note, type, ref_acl) values (10, 4, 'Everyone', null, 12, 4)
	insert into objects (id_object, parent, name, note, type, ref_acl) values (11, 4, 'Anonymous', null, 12, 4)
	insert into objects (id_object, parent, name, note, type, ref_acl) values (12, 4, 'Authenticated Users', null, 12, 4)
	insert into objects (id_object, parent, name, note, type, ref_acl) values (13, 4, 'ObnoLia Users', null, 12, 4)
	insert into objects (id_object, parent, name, note, type, ref_acl) values (14, 4, 'ObnoLia Administrators', null, 12, 4)

	-- Solution obnolia, project metabase: the commands Explorer and the service's admin requests use.
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (20, 3, 'obnolia', 'The metabase', 3, 3, null)
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (21, 20, 'Metabase', null, 4, 3, 2)
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (22, 20, 'metabase', null, 6, 3, null)
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (23, 22, 'object', null, 7, 3, null)
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (24, 22, 'command', null, 7, 3, null)
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (25, 22, 'parameter', null, 7, 3, null)
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (26, 22, 'datasource', null, 7, 3, null)
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (27, 22, 'user', null, 7, 3, null)
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (28, 22, 'cache', null, 7, 3, null)
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (29, 22, 'service', null, 7, 3, null)
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (30, 22, 'log', null, 7, 3, null)
	insert into objects (id_object, parent, name, note, type, ref_acl, ref_object) values (31, 22, 'stat', null, 7, 3, null)
	set identity_insert objects off
	dbcc checkident ('objects', reseed, 99)

	-- Administrators hold every right on the areas, users may read and execute.
	insert into acl (id_acl, id_user, priv)
		select o.id_object, 14, p.priv from objects o cross join privileges p where o.id_object in (1, 3, 4, 5)
	insert into acl (id_acl, id_user, priv)
		select o.id_object, 13, p.priv from objects o cross join privileges p where o.id_object in (1, 3, 4, 5) and p.priv in ('R', 'X')

	-- The wizard writes the connection and login of the metabase here.
	insert into datasource (ref_object, provider) values (2, 'System.Data.SqlClient')

	-- Parameter rows: name (client), s_name (procedure), type, direction, sys_value ('Y': system value named by
	-- the default, 'N': constant default, null: the client's value), default.
	exec mb_def_command 23, 'list', 'StoredProcedure', 'mb_object_list'
	exec mb_def_param 'credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits'
	exec mb_def_param 'object', 'p_object', 'Int32', 'Input', null, null
	exec mb_def_command 23, 'info', 'StoredProcedure', 'mb_object_info'
	exec mb_def_param 'credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits'
	exec mb_def_param 'object', 'p_object', 'Int32', 'Input', null, null
	exec mb_def_command 23, 'privs', 'StoredProcedure', 'mb_object_privs'
	exec mb_def_param 'credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits'
	exec mb_def_param 'object', 'p_object', 'Int32', 'Input', null, null
	exec mb_def_command 23, 'acl', 'StoredProcedure', 'mb_object_acl'
	exec mb_def_param 'credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits'
	exec mb_def_param 'object', 'p_object', 'Int32', 'Input', null, null
	exec mb_def_param 'acl', 'p_acl', 'String', 'Input', null, null
	exec mb_def_param 'result', 'p_result', 'String', 'Output', null, null
	exec mb_def_command 23, 'insert', 'StoredProcedure', 'mb_object_insert'
	exec mb_def_param 'credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits'
	exec mb_def_param 'parent', 'p_parent', 'Int32', 'Input', null, null
	exec mb_def_param 'ref_object', 'p_ref_object', 'Int32', 'Input', null, null
	exec mb_def_param 'name', 'p_name', 'String', 'Input', null, null
	exec mb_def_param 'note', 'p_note', 'String', 'Input', null, null
	exec mb_def_param 'url', 'p_url', 'String', 'Input', null, null
	exec mb_def_param 'audit', 'p_audit', 'String', 'Input', null, null
	exec mb_def_param 'stat', 'p_stat', 'String', 'Input', null, null
	exec mb_def_param 'result', 'p_result', 'Int32', 'Output', null, null
	exec mb_def_command 23, 'update', 'StoredProcedure', 'mb_object_update'
	exec mb_def_param 'credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits'
	exec mb_def_param 'object', 'p_object', 'Int32', 'Input', null, null
	exec mb_def_param 'name', 'p_name', 'String', 'Input', null, null
	exec mb_def_param 'note', 'p_note', 'String', 'Input', null, null
	exec mb_def_param 'url', 'p_url', 'String', 'Input', null, null
	exec mb_def_param 'audit', 'p_audit', 'String', 'Input', null, null
	exec mb_def_param 'stat', 'p_stat', 'String', 'Input', null, null
	exec mb_def_command 24, 'info', 'StoredProcedure', 'mb_command_info'
	exec mb_def_param 'credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits'
	exec mb_def_param 'command', 'p_command', 'Int32', 'Input', null, null
	exec mb_def_command 24, 'update', 'StoredProcedure', 'mb_command_update'
	exec mb_def_param 'credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits'
	exec mb_def_param 'command', 'p_command', 'Int32', 'Input', null, null
	exec mb_def_param 'name', 'p_name', 'String', 'Input', null, null
	exec mb_def_param 'note', 'p_note', 'String', 'Input', null, null
	exec mb_def_param 'url', 'p_url', 'String', 'Input', null, null
	exec mb_def_param 'audit', 'p_audit', 'String', 'Input', null, null
	exec mb_def_param 'stat', 'p_stat', 'String', 'Input', null, null
	exec mb_def_param 'type', 'p_type', 'String', 'Input', null, null
	exec mb_def_param 'text', 'p_text', 'String', 'Input', null, null
	exec mb_def_param 'mapping', 'p_mapping', 'String', 'Input', null, null
	exec mb_def_param 'start_record', 'p_start_record', 'Int32', 'Input', null, null
	exec mb_def_param 'max_records', 'p_max_records', 'Int32', 'Input', null, null
	exec mb_def_param 'cached', 'p_cached', 'String', 'Input', null, null
	exec mb_def_param 'cache_in_memory', 'p_cache_in_memory', 'String', 'Input', null, null
	exec mb_def_param 'cache_lifetime', 'p_cache_lifetime', 'Int32', 'Input', null, null
	exec mb_def_param 'max_cached_results', 'p_max_cached_results', 'Int32', 'Input', null, null
	exec mb_def_param 'max_cached_rows', 'p_max_cached_rows', 'Int32', 'Input', null, null
	exec mb_def_param 'cache_triggers', 'p_cache_triggers', 'String', 'Input', null, null
	exec mb_def_command 24, 'insert', 'StoredProcedure', 'mb_command_insert'
	exec mb_def_param 'credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits'
	exec mb_def_param 'parent', 'p_parent', 'Int32', 'Input', null, null
	exec mb_def_param 'name', 'p_name', 'String', 'Input', null, null
	exec mb_def_param 'note', 'p_note', 'String', 'Input', null, null
	exec mb_def_param 'url', 'p_url', 'String', 'Input', null, null
	exec mb_def_param 'audit', 'p_audit', 'String', 'Input', null, null
	exec mb_def_param 'stat', 'p_stat', 'String', 'Input', null, null
	exec mb_def_param 'type', 'p_type', 'String', 'Input', null, null
	exec mb_def_param 'text', 'p_text', 'String', 'Input', null, null
	exec mb_def_param 'mapping', 'p_mapping', 'String', 'Input', null, null
	exec mb_def_param 'start_record', 'p_start_record', 'Int32', 'Input', null, null
	exec mb_def_param 'max_records', 'p_max_records', 'Int32', 'Input', null, null
	exec mb_def_param 'cached', 'p_cached', 'String', 'Input', null, null
	exec mb_def_param 'cache_in_memory', 'p_cache_in_memory', 'String', 'Input', null, null
	exec mb_def_param 'cache_lifetime', 'p_cache_lifetime', 'Int32', 'Input', null, null
	exec mb_def_param 'max_cached_results', 'p_max_cached_results', 'Int32', 'Input', null, null
	exec mb_def_param 'max_cached_rows', 'p_max_cached_rows', 'Int32', 'Input', null, null
	exec mb_def_param 'cache_triggers', 'p_cache_triggers', 'String', 'Input', null, null
	exec mb_def_param 'result', 'p_result', 'Int32', 'Output', null, null
	exec mb_def_command 25, 'list', 'StoredProcedure', 'mb_parameter_list'
	exec mb_def_param 'credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits'
	exec mb_def_param 'command', 'p_command', 'Int32', 'Input', null, null
	exec mb_def_command 25, 'info', 'StoredProcedure', 'mb_parameter_info'
	exec mb_def_param 'credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits'
	exec mb_def_param 'parameter', 'p_parameter', 'Int32', 'Input', null, null
	exec mb_def_command 25, 'update', 'StoredProcedure', 'mb_parameter_update'
	exec mb_def_param 'credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits'
	exec mb_def_param 'parameter', 'p_parameter', 'Int32', 'Input', null, null
	exec mb_def_param 'name', 'p_name', 'String', 'Input', null, null
	exec mb_def_param 'note', 'p_note', 'String', 'Input', null, null
	exec mb_def_param 'audit', 'p_audit', 'String', 'Input', null, null
	exec mb_def_param 'default_value', 'p_default_value', 'String', 'Input', null, null
	exec mb_def_param 's_name', 'p_s_name', 'String', 'Input', null, null
	exec mb_def_param 'type', 'p_type', 'String', 'Input', null, null
	exec mb_def_param 'direction', 'p_direction', 'String', 'Input', null, null
	exec mb_def_param 'size', 'p_size', 'Int32', 'Input', null, null
	exec mb_def_param 'scale', 'p_scale', 'Int32', 'Input', null, null
	exec mb_def_param 'prec', 'p_prec', 'Int32', 'Input', null, null
	exec mb_def_param 'sys_value', 'p_sys_value', 'String', 'Input', null, null
	exec mb_def_command 25, 'insert', 'StoredProcedure', 'mb_parameter_insert'
	exec mb_def_param 'credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits'
	exec mb_def_param 'parent', 'p_parent', 'Int32', 'Input', null, null
	exec mb_def_param 'name', 'p_name', 'String', 'Input', null, null
	exec mb_def_param 'note', 'p_note', 'String', 'Input', null, null
	exec mb_def_param 'audit', 'p_audit', 'String', 'Input', null, null
	exec mb_def_param 'default_value', 'p_default_value', 'String', 'Input', null, null
	exec mb_def_param 's_name', 'p_s_name', 'String', 'Input', null, null
	exec mb_def_param 'type', 'p_type', 'String', 'Input', null, null
	exec mb_def_param 'direction', 'p_direction', 'String', 'Input', null, null
	exec mb_def_param 'size', 'p_size', 'Int32', 'Input', null, null
	exec mb_def_param 'scale', 'p_scale', 'Int32', 'Input', null, null
	exec mb_def_param 'prec', 'p_prec', 'Int32', 'Input', null, null
	exec mb_def_param 'sys_value', 'p_sys_value', 'String', 'Input', null, null
	exec mb_def_param 'result', 'p_result', 'Int32', 'Output', null, null
	exec mb_def_command 26, 'info', 'StoredProcedure', 'mb_datasource_info'
	exec mb_def_param 'credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits'
	exec mb_def_param 'datasource', 'p_datasource', 'Int32', 'Input', null, null
	exec mb_def_command 26, 'update', 'StoredProcedure', 'mb_datasource_update'
	exec mb_def_param 'credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits'
	exec mb_def_param 'datasource', 'p_datasource', 'Int32', 'Input', null, null
	exec mb_def_param 'name', 'p_name', 'String', 'Input', null, null
	exec mb_def_param 'note', 'p_note', 'String', 'Input', null, null
	exec mb_def_param 'url', 'p_url', 'String', 'Input', null, null
	exec mb_def_param 'audit', 'p_audit', 'String', 'Input', null, null
	exec mb_def_param 'stat', 'p_stat', 'String', 'Input', null, null
	exec mb_def_param 'connection', 'p_connection', 'String', 'Input', null, null
	exec mb_def_param 'provider', 'p_provider', 'String', 'Input', null, null
	exec mb_def_param 'user_keys', 'p_user_keys', 'String', 'Input', null, null
	exec mb_def_param 'login', 'p_login', 'String', 'Input', null, null
	exec mb_def_param 'impersonate', 'p_impersonate', 'String', 'Input', null, null
	exec mb_def_param 'min_timeout', 'p_min_timeout', 'Int32', 'Input', null, null
	exec mb_def_param 'max_timeout', 'p_max_timeout', 'Int32', 'Input', null, null
	exec mb_def_param 'min_access_timeout', 'p_min_access_timeout', 'Int32', 'Input', null, null
	exec mb_def_param 'max_access_timeout', 'p_max_access_timeout', 'Int32', 'Input', null, null
	exec mb_def_param 'min_lifetime', 'p_min_lifetime', 'Int32', 'Input', null, null
	exec mb_def_param 'max_lifetime', 'p_max_lifetime', 'Int32', 'Input', null, null
	exec mb_def_param 'min_records_per_call', 'p_min_records_per_call', 'Int32', 'Input', null, null
	exec mb_def_param 'max_records_per_call', 'p_max_records_per_call', 'Int32', 'Input', null, null
	exec mb_def_param 'max_records', 'p_max_records', 'Int32', 'Input', null, null
	exec mb_def_param 'min_reader_timeout', 'p_min_reader_timeout', 'Int32', 'Input', null, null
	exec mb_def_param 'max_reader_timeout', 'p_max_reader_timeout', 'Int32', 'Input', null, null
	exec mb_def_command 26, 'insert', 'StoredProcedure', 'mb_datasource_insert'
	exec mb_def_param 'credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits'
	exec mb_def_param 'parent', 'p_parent', 'Int32', 'Input', null, null
	exec mb_def_param 'name', 'p_name', 'String', 'Input', null, null
	exec mb_def_param 'note', 'p_note', 'String', 'Input', null, null
	exec mb_def_param 'url', 'p_url', 'String', 'Input', null, null
	exec mb_def_param 'audit', 'p_audit', 'String', 'Input', null, null
	exec mb_def_param 'stat', 'p_stat', 'String', 'Input', null, null
	exec mb_def_param 'connection', 'p_connection', 'String', 'Input', null, null
	exec mb_def_param 'provider', 'p_provider', 'String', 'Input', null, null
	exec mb_def_param 'user_keys', 'p_user_keys', 'String', 'Input', null, null
	exec mb_def_param 'login', 'p_login', 'String', 'Input', null, null
	exec mb_def_param 'impersonate', 'p_impersonate', 'String', 'Input', null, null
	exec mb_def_param 'min_timeout', 'p_min_timeout', 'Int32', 'Input', null, null
	exec mb_def_param 'max_timeout', 'p_max_timeout', 'Int32', 'Input', null, null
	exec mb_def_param 'min_access_timeout', 'p_min_access_timeout', 'Int32', 'Input', null, null
	exec mb_def_param 'max_access_timeout', 'p_max_access_timeout', 'Int32', 'Input', null, null
	exec mb_def_param 'min_lifetime', 'p_min_lifetime', 'Int32', 'Input', null, null
	exec mb_def_param 'max_lifetime', 'p_max_lifetime', 'Int32', 'Input', null, null
	exec mb_def_param 'min_records_per_call', 'p_min_records_per_call', 'Int32', 'Input', null, null
	exec mb_def_param 'max_records_per_call', 'p_max_records_per_call', 'Int32', 'Input', null, null
	exec mb_def_param 'max_records', 'p_max_records', 'Int32', 'Input', null, null
	exec mb_def_param 'min_reader_timeout', 'p_min_reader_timeout', 'Int32', 'Input', null, null
	exec mb_def_param 'max_reader_timeout', 'p_max_reader_timeout', 'Int32', 'Input', null, null
	exec mb_def_param 'result', 'p_result', 'Int32', 'Output', null, null
	exec mb_def_command 27, 'list', 'StoredProcedure', 'mb_user_list'
	exec mb_def_param 'credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits'
	exec mb_def_command 27, 'info', 'StoredProcedure', 'mb_user_info'
	exec mb_def_param 'credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits'
	exec mb_def_param 'user', 'p_user', 'Int32', 'Input', null, null
	exec mb_def_command 27, 'update', 'StoredProcedure', 'mb_user_update'
	exec mb_def_param 'credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits'
	exec mb_def_param 'user', 'p_user', 'Int32', 'Input', null, null
	exec mb_def_param 'name', 'p_name', 'String', 'Input', null, null
	exec mb_def_param 'note', 'p_note', 'String', 'Input', null, null
	exec mb_def_param 'audit', 'p_audit', 'String', 'Input', null, null
	exec mb_def_param 'stat', 'p_stat', 'String', 'Input', null, null
	exec mb_def_command 27, 'insert', 'StoredProcedure', 'mb_user_insert'
	exec mb_def_param 'credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits'
	exec mb_def_param 'name', 'p_name', 'String', 'Input', null, null
	exec mb_def_param 'note', 'p_note', 'String', 'Input', null, null
	exec mb_def_param 'audit', 'p_audit', 'String', 'Input', null, null
	exec mb_def_param 'stat', 'p_stat', 'String', 'Input', null, null
	exec mb_def_param 'result', 'p_result', 'Int32', 'Output', null, null
	exec mb_def_command 28, 'info', 'StoredProcedure', 'mb_check'
	exec mb_def_param 'credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits'
	exec mb_def_param 'object', 'p_object', 'Int32', 'Input', 'N', '6'
	exec mb_def_param 'priv', 'p_priv', 'String', 'Input', 'N', 'R'
	exec mb_def_param 'stat', null, 'Object', 'Output', 'Y', 'stat'
	exec mb_def_command 28, 'clear', 'StoredProcedure', 'mb_check'
	exec mb_def_param 'credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits'
	exec mb_def_param 'object', 'p_object', 'Int32', 'Input', 'N', '6'
	exec mb_def_param 'priv', 'p_priv', 'String', 'Input', 'N', 'D'
	exec mb_def_param 'cache', null, 'Object', 'Output', 'Y', 'cache'
	exec mb_def_command 29, 'info', 'StoredProcedure', 'mb_check'
	exec mb_def_param 'credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits'
	exec mb_def_param 'object', 'p_object', 'Int32', 'Input', 'N', '5'
	exec mb_def_param 'priv', 'p_priv', 'String', 'Input', 'N', 'R'
	exec mb_def_param 'info', null, 'Object', 'Output', 'Y', 'info'
	exec mb_def_command 29, 'reset', 'StoredProcedure', 'mb_check'
	exec mb_def_param 'credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits'
	exec mb_def_param 'object', 'p_object', 'Int32', 'Input', 'N', '5'
	exec mb_def_param 'priv', 'p_priv', 'String', 'Input', 'N', 'W'
	exec mb_def_param 'reset', null, 'Object', 'Output', 'Y', 'reset'
	exec mb_def_command 29, 'switch', 'StoredProcedure', 'mb_check'
	exec mb_def_param 'credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits'
	exec mb_def_param 'object', 'p_object', 'Int32', 'Input', 'N', '5'
	exec mb_def_param 'priv', 'p_priv', 'String', 'Input', 'N', 'W'
	exec mb_def_param 'switch', null, 'Object', 'Output', 'Y', 'switch'
	exec mb_def_command 30, 'stat', 'StoredProcedure', 'mb_log_stat'
	exec mb_def_param 'credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits'
	exec mb_def_param 'start', 'p_start', 'DateTime', 'Input', null, null
	exec mb_def_param 'end', 'p_end', 'DateTime', 'Input', null, null
	exec mb_def_param 'user', 'p_user', 'String', 'Input', null, '%'
	exec mb_def_param 'request', 'p_request', 'String', 'Input', null, '%'
	exec mb_def_command 31, 'list', 'StoredProcedure', 'mb_stat_list'
	exec mb_def_param 'credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits'
	exec mb_def_param 'start', 'p_start', 'DateTime', 'Input', null, null
	exec mb_def_param 'end', 'p_end', 'DateTime', 'Input', null, null
	exec mb_def_param 'request', 'p_request', 'String', 'Input', null, '%'
	exec mb_def_command 31, 'clear', 'StoredProcedure', 'mb_stat_clear'
	exec mb_def_param 'credits', 'p_credits', 'UInt64', 'Input', 'Y', 'credits'
	exec mb_def_param 'start', 'p_start', 'DateTime', 'Input', null, null
	exec mb_def_param 'end', 'p_end', 'DateTime', 'Input', null, null
	exec mb_def_param 'request', 'p_request', 'String', 'Input', null, '%'
end
go
