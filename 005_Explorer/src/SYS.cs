namespace Explorer {
	/// <summary>
	/// Object type codes of the metabase (column "type"), by the names of Meta's constants.
	/// </summary>
	public static class SYS {
		public const int OBJ_METABASE = Meta.C_Root_Subsystem;
		public const int OBJ_DRIVER = Meta.C_Root_DataSource;
		public const int OBJ_DATASOURCE = Meta.C_DataSource;
		public const int OBJ_SUBST = Meta.C_Subst;
		public const int OBJ_REFDATASOURCE = Meta.C_Ref_DataSource;
		public const int OBJ_CONNECTION = Meta.C_Login;
		public const int OBJ_ARM = Meta.C_Arm;
		public const int OBJ_ENTITY = Meta.C_Entity;
		public const int OBJ_COMMAND = Meta.C_Command;
		public const int OBJ_PARAMETER = Meta.C_Parameter;
		public const int OBJ_GROUP = Meta.C_Root_User;
		public const int OBJ_SERVICE = Meta.C_Root_Service;
		public const int OBJ_USER = Meta.C_User;
		public const int OBJ_CACHE = Meta.C_Cache;
		public const int OBJ_LOG = Meta.C_Log;
		public const int OBJ_STAT = Meta.C_Stat;
	}

	/// <summary>
	/// The object types that export and import walk.
	/// </summary>
	public enum SystemTypes {
		SolutionsArea = Meta.C_Root_Subsystem,
		DataSourcesArea = Meta.C_Root_DataSource,
		DataSourceRef = Meta.C_Ref_DataSource,
		Connection = Meta.C_Login,
		ProjectFolder = Meta.C_Arm,
		EntityFolder = Meta.C_Entity,
		RolesArea = Meta.C_Root_User
	}

	/// <summary>
	/// Sources of AddFrom (its Type): 0 database, 1 assembly, 2 web service.
	/// </summary>
	public static class AddFromType {
		public const int Metadata = 0;
		public const int Dll = 1;
		public const int WebService = 2;
	}

	/// <summary>
	/// Databases of AddFrom (its Database), in the order of ConnectDatabase's list.
	/// </summary>
	public static class DataBase {
		public const int Oracle = 0;
		public const int SQLServer = 1;
	}
}
