/*
 * Runs a wizard that installs a database schema on either Oracle or SQL Server. One instance of
 * each page lives as long as the window, and every step change is made by assigning Frame; the
 * Back, Next and Cancel handlers compare Frame with those instances by reference to choose the
 * step and to enable buttons. Each connect step logs in with the account entered on its page and
 * loads lists for the schema page. Each schema step creates the login or user, runs a script file
 * from the application directory on the UI thread while DoEvents repaints the progress bar, and
 * then writes the new connection into the datasource table. Connection strings and escaped
 * credentials built at the connect step are kept in fields for the schema step, and closing on the
 * Finish page can start a setup program with the collected values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Service;

namespace Metabase
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Registered as a dependency property so the current page can be bound to and change
        /// notifications reach the UI; the type is Page, so any of the page fields below can be
        /// assigned.
        /// </summary>
        public static readonly DependencyProperty FrameProperty = 
            DependencyProperty.Register(
                "Frame", typeof(Page), typeof(MainWindow));
        public Page Frame
        {
            // Comparisons such as Frame == SQLSchema are reference checks against the page fields,
            // so only those exact instances may be assigned here.
            get { return (Page)this.GetValue(FrameProperty); }
            set { this.SetValue(FrameProperty, value); }
        }

        /// <summary>
        /// Each page is created once, so values typed on a page survive when the user goes Back and
        /// then Next again.
        /// </summary>
        Welcome Welcome = new Welcome();
        Finish Finish = new Finish();
        OracleConnect OracleConnect = new OracleConnect();
        OracleSchema OracleSchema = new OracleSchema();
        SQLConnect SQLConnect = new SQLConnect();
        SQLSchema SQLSchema = new SQLSchema();
        Progress Progress = new Progress();

        public MainWindow()
        {
            this.InitializeComponent();

            Next.Content = "Next >";
            Back.Content = "< Back";

            // Puts the window into its name scope under "Window" so elements can refer to it by
            // that name.
            this.RegisterName("Window", this);
            // Starting on Welcome makes Back unavailable at once, because BackCanExecute excludes
            // the Welcome page.
            Frame = Welcome;
        }

        /// <summary>
        /// Steps back one page: either connect page returns to Welcome and each schema page returns
        /// to its connect page; on Welcome, Finish or Progress nothing changes, and BackCanExecute
        /// disables the command there anyway.
        /// </summary>
        private void BackExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (Frame == OracleConnect || Frame == SQLConnect)
                Frame = Welcome;
            else
                if (Frame == SQLSchema)
                    Frame = SQLConnect;
                else
                    if (Frame == OracleSchema)
                        Frame = OracleConnect;
        }

        /// <summary>
        /// Back is blocked on Progress so the user cannot leave a running install, and on Finish
        /// because the work is already done.
        /// </summary>
        private void BackCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = (Frame != Welcome) && 
                (Frame != Finish) && (Frame != Progress);
        }

        /// <summary>
        /// Does all the work of the wizard, branching on the current page; each branch either shows
        /// an error and stays on the page or moves Frame forward, so failures never skip a step.
        /// </summary>
        private void NextExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (Frame == Welcome)
            {
                // Database 0 selects the Oracle path; any other value selects SQL Server, and
                // WindowClosed uses the same test.
                if (Welcome.Database == 0)
                    Frame = OracleConnect;
                else
                    Frame = SQLConnect;
            }
            else
                if (Frame == SQLConnect)
                {
                    SqlConnection connection = null;
                    // Double quotes are doubled because the values are wrapped in double quotes
                    // inside the connection string, e.g. a"b becomes "a""b"; the user is trimmed
                    // but the password is kept as typed.
                    SQLSysUser = SQLConnect.User.Trim().Replace("\"", "\"\"");
                    SQLSysPassword = SQLConnect.Password.Replace("\"", "\"\"");
                    // Kept without credentials so the schema step, the check connection and the
                    // stored datasource row can each append their own login part.
                    SQLConnection = "Data Source=\"" + 
                        SQLConnect.Connection.Replace("\"", "\"\"") + "\"";
                    try
                    {
                        // Authentication 0 uses Windows integrated security; any other value adds
                        // the typed user and password. Pooling=false makes Close drop the server
                        // connection right away.
                        connection = new SqlConnection(SQLConnection + 
                            (SQLConnect.Authentication == 0 ? ";Integrated Security=SSPI" : 
                            ";User Id=\"" + SQLSysUser + "\";Password=\"" + SQLSysPassword + "\"") + 
                            ";Pooling=false");
                        connection.Open();

                        SqlCommand command = connection.CreateCommand();
                        command.CommandType = CommandType.Text;
                        // Reads every collation name the server offers so the schema page can
                        // offer them; the open connection also proves the credentials before the
                        // user moves on.
                        command.CommandText = "select name from ::fn_helpCollations()";
                        List<string> collations = new List<string>();
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            int ordinalOfName = reader.GetOrdinal("name");
                            while (reader.Read())
                                collations.Add(reader.GetString(ordinalOfName));
                        }
                        SQLSchema.SetCollation(collations);

                        SQLSchema.Authentication = 1;
                        Frame = SQLSchema;
                    }
                    catch (Exception ex)
                    {
                        // Any failure, from a bad server name to a rejected login, is shown with
                        // the exception's message and source, and the wizard stays on SQLConnect.
                        MessageBox.Show(this, ex.Message, ex.Source, 
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    finally
                    {
                        // Runs on both success and failure, so the connection opened for the
                        // collation list is closed before the next page appears.
                        if (connection != null)
                            connection.Close();
                    }
                }
                else
                    if (Frame == SQLSchema)
                    {
                        SQLSchema.Authentication = 1;
                        
                        if (SQLSchema.Authentication != 0)
                        {
                            if (String.Compare(SQLSchema.Password, SQLSchema.RePassword, false) != 0)
                            {
                                MessageBox.Show(this, "Passwords does not match.", "Error",
                                    MessageBoxButton.OK, MessageBoxImage.Error);
                                return;
                            }
                            if (SQLSchema.Password.Length == 0)
                            {
                                MessageBox.Show(this, "Password is empty.", "Error",
                                    MessageBoxButton.OK, MessageBoxImage.Error);
                                return;
                            }
                        }
                                                
                        // The database name and login are trimmed; NextCanExecute has already
                        // required a non-empty trimmed database name.
                        string database = SQLSchema.Database.Trim();
                        string user = SQLSchema.User.Trim();
                        // SQLSchemaRawPassword keeps the raw password for the service installer;
                        // SQLSchemaPassword has single quotes doubled for use inside T-SQL string
                        // literals.
                        SQLSchemaPassword = (SQLSchemaRawPassword = SQLSchema.Password).Replace("'", "''");
                        SqlConnection connection = null;
                        SqlCommand command = null;
                        try
                        {
                            // Opens a new connection with the same credentials as the connect
                            // step, rebuilt from the fields stored there.
                            connection = new SqlConnection(SQLConnection + 
                                (SQLConnect.Authentication == 0 ? ";Integrated Security=SSPI" :
                                ";User Id=\"" + SQLSysUser + "\";Password=\"" + SQLSysPassword + "\"") +
                                ";Pooling=false");
                            connection.Open();

                            command = connection.CreateCommand();
                            command.CommandType = CommandType.Text;
                            // Starts in master because the existence checks, the login procedures
                            // and create database below all run from there.
                            command.CommandText = "use [master]";
                            command.ExecuteNonQuery();

                            bool is8x = false;
                            try
                            {
                                // Takes the first character after " - " in @@version, e.g. "... -
                                // 8.00.2039 ..." gives "8" and "... - 10.50 ..." gives "1", so
                                // only major version 8 sets is8x.
                                command.CommandText = "select substring(@@version, charindex(' - ', @@version) + 3, 1)";
                                object output = command.ExecuteScalar();
                                // If the query throws or returns null the flag stays false and the
                                // script runs unchanged.
                                is8x = output != null && output.ToString() == "8";
                            }
                            catch { }

                            // The name is put inside a T-SQL string literal, so single quotes are
                            // doubled; count(*) comes back as an int, which the cast relies on.
                            command.CommandText = "select count(*) from sysdatabases where name = '" + 
                                database.Replace("'", "''") + "'";
                            int count = (int)command.ExecuteScalar();
                            // An existing database is only a warning; on Cancel the method returns
                            // while still on SQLSchema, and finally closes the connection.
                            if ((count > 0) && (MessageBox.Show(this, "Database already exists. Continue ?", "Warining",
                                MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK))
                                return;

                            // Maximum is a placeholder until the script file is opened and its
                            // length known.
                            Progress.ProgressBar.Minimum = 0;
                            Progress.ProgressBar.Maximum = 1;
                            Progress.ProgressBar.Value = 0;
                            Frame = Progress;
                            // Forces the CanExecute handlers to run again so Back, Next and Cancel
                            // become disabled while Progress is shown.
                            CommandManager.InvalidateRequerySuggested();
                            // Lets the Progress page render before the long synchronous work below
                            // blocks the UI thread.
                            DoEvents();

                            if (SQLSchema.Authentication != 0)
                            {
                                // Creates the login only if syslogins has no such name, so
                                // rerunning the wizard keeps an existing login; the password
                                // literal was escaped earlier.
                                command.CommandText =
                                    "if not exists(select * from master.dbo.syslogins where name = '" +
                                    user.Replace("'", "''") +
                                    "') exec sp_addlogin '" + user.Replace("'", "''") + "', '" +
                                    SQLSchemaPassword + "'";
                                command.ExecuteNonQuery();
                                // The login is pointed at master first, because the target
                                // database may not exist yet and a login whose default database is
                                // missing may fail to connect.
                                command.CommandText = "sp_defaultdb '" +
                                    user.Replace("'", "''") + "', 'master'";
                                command.ExecuteNonQuery();
                                // check
                                using (SqlConnection check = new SqlConnection(SQLConnection +
                                    ";User Id='" + user.Replace("'", "''") + "';Password='" +
                                    SQLSchemaPassword + "';Pooling=false"))
                                {
                                    // Opening and closing a connection as the new login proves its
                                    // password works before the database is built. The
                                    // single-quoted values reuse the doubled-quote escaping, which
                                    // also holds in connection strings.
                                    check.Open();
                                    check.Close();
                                }
                            }

                            // Creates the database only if it is missing; brackets are escaped by
                            // doubling ] and the collation picked on the schema page is added only
                            // when it is not empty.
                            command.CommandText = "if not exists(select * from sysdatabases where name = '" +
                                database.Replace("'", "''") + "') create database [" + database.Replace("]", "]]") + "]" +
                                (String.IsNullOrEmpty(SQLSchema.Collation) ? String.Empty : " collate " + SQLSchema.Collation);
                            command.ExecuteNonQuery();
                            
                            if (SQLSchema.Authentication != 0)
                            {
                                // Now that the database exists, it becomes the login's default in
                                // place of master.
                                command.CommandText = "sp_defaultdb '" +
                                    user.Replace("'", "''") + "', '" + database.Replace("'", "''") + "'";
                                command.ExecuteNonQuery();
                            }

                            // Switches the shared command to the new database so the script's
                            // objects are created there.
                            command.CommandText = "use [" + database.Replace("]", "]]") + "]";
                            command.ExecuteNonQuery();
                            if (SQLSchema.Authentication != 0)
                            {
                                try
                                {
                                    // Failure here is ignored, so a rejected owner change does not
                                    // stop the install.
                                    command.CommandText = "exec sp_changedbowner '" +
                                        user.Replace("'", "''") + "'";
                                    command.ExecuteNonQuery();
                                }
                                catch { }
                            }

                            // Accumulates script lines into one batch until a go separator line
                            // ends it.
                            StringBuilder text = new StringBuilder();
                            using (StreamReader reader = new StreamReader(Path.Combine(
                                AppDomain.CurrentDomain.BaseDirectory, "SQLServer.sql")))
                            {
                                // The bar's range is the file length in bytes, and progress is the
                                // stream position; the reader buffers ahead, so the value is only
                                // approximate.
                                Progress.ProgressBar.Maximum = reader.BaseStream.Length;
                                while (!reader.EndOfStream)
                                {
                                    string line = reader.ReadLine();
                                    if (line.Length == 0)
                                        continue;
                                    // For major version 8 the script's varchar(max) columns become
                                    // fixed lengths: bracketed ones become varchar(2600) and plain
                                    // ones varchar(4000).
                                    if (is8x)
                                    {
                                        line = line.Replace("[varchar](max)", "varchar(2600)");
                                        line = line.Replace("varchar(max)", "varchar(4000)");
                                    }
                                    // A line that is only "go" in any case ends a batch; the
                                    // separator itself is never sent, since T-SQL does not accept
                                    // it as a statement.
                                    if ((String.Compare(line, "go", true) == 0) && (text.Length > 0))
                                    {
                                        command.CommandText = text.ToString();
                                        command.ExecuteNonQuery();

                                        text.Length = 0;
                                        // After each batch the bar advances and the UI is pumped
                                        // so the window stays responsive between batches.
                                        Progress.ProgressBar.Value = reader.BaseStream.Position;
                                        DoEvents();
                                        continue;
                                    }

                                    // Empty lines were skipped above, so only non-empty lines
                                    // reach the batch.
                                    text.AppendLine(line);
                                }
                            }
                            // Runs the last batch when the file does not end with a go line.
                            if (text.Length > 0)
                            {
                                Progress.ProgressBar.Value = Progress.ProgressBar.Maximum;
                                DoEvents();

                                command.CommandText = text.ToString();
                                command.ExecuteNonQuery();
                            }

                            // Stores the schema connection in the datasource row with ref_object
                            // 2, which the script just created or kept. Quotes are doubled for the
                            // T-SQL literal (the password's are already) and the password's double
                            // quotes for the connection string value.
                            command.CommandText =
                                "update datasource set connection = '" + SQLConnection.Replace("'", "''") +
                                ";Initial Catalog=\"" + database.Replace("'", "''") + "\";Pooling=true', " +
                                "default_login='" + (SQLSchema.Authentication == 0 ? "Integrated Security=SSPI" :
                                "User Id=\"" + user.Replace("'", "''") + "\";Password=\"" + SQLSchemaPassword.Replace("\"", "\"\"") + "\"") + "'" +
                                ", provider='System.Data.SqlClient' where ref_object = 2";
                            // Note the password was already escaped for a T-SQL literal, so only
                            // its double quotes are doubled here for the connection string's
                            // quoted value.
                            command.ExecuteNonQuery();

                            // Renames the Next button so the Finish page's Next, which shuts the
                            // app down, reads as Finish.
                            Next.Content = "Finish";
                            Frame = Finish;
                            CommandManager.InvalidateRequerySuggested();
                            DoEvents();
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show(this, ex.Message, ex.Source,
                                MessageBoxButton.OK, MessageBoxImage.Error);
                            // On any error the wizard returns from Progress to the schema page so
                            // the user can change values and try again.
                            Frame = SQLSchema;
                        }
                        finally
                        {
                            // Disposes the command and closes the connection even on early return,
                            // such as Cancel on the existing database prompt.
                            if (command != null)
                                command.Dispose();
                            if (connection != null)
                                connection.Close();
                        }
                    }
                    else
                        if (Frame == OracleConnect)
                        {
                            // The user is upper-cased and quotes doubled for the connection
                            // string; the password keeps its case.
                            OracleSysUser = OracleConnect.User.Trim().ToUpper().Replace("\"", "\"\"");
                            OracleSysPassword = OracleConnect.Password.Replace("\"", "\"\"");
                            // Holds only the data source so it can be reused with the schema
                            // user's credentials later.
                            OracleConnection =
                                "Data Source=\"" + OracleConnect.Connection.Replace("\"", "\"\"") + "\"";

                            System.Data.OracleClient.OracleConnection connection = null;
                            System.Data.OracleClient.OracleCommand command = null;
                            System.Data.OracleClient.OracleDataAdapter adapter = null;
                            try
                            {
                                // Unlike SQL Server, Oracle always logs in with a user name and
                                // password here.
                                connection = new System.Data.OracleClient.OracleConnection(
                                    OracleConnection + ";User Id=\"" + OracleSysUser +
                                    "\";Password=\"" + OracleSysPassword + "\";Pooling=false");
                                connection.Open();

                                command = connection.CreateCommand();
                                command.CommandType = CommandType.Text;
                                adapter = new System.Data.OracleClient.OracleDataAdapter();
                                adapter.SelectCommand = command;

                                // Tablespace names and profiles are read through one adapter by
                                // swapping the command text; each Fill goes into a new DataSet, so
                                // results are read from its first table.
                                command.CommandText = "select name from v$tablespace";
                                DataSet ds = new DataSet();
                                adapter.Fill(ds);
                                Tablespaces = new List<string>();
                                foreach (DataRow row in ds.Tables[0].Rows)
                                    Tablespaces.Add(row["name"].ToString());
                                // distinct is needed because dba_profiles has one row per resource
                                // limit, repeating each profile name.
                                command.CommandText = "select distinct profile from dba_profiles";
                                ds = new DataSet();
                                adapter.Fill(ds);
                                Profiles = new List<string>();
                                foreach (DataRow row in ds.Tables[0].Rows)
                                    Profiles.Add(row["profile"].ToString());

                                // The lists are kept in the static fields too, and the schema page
                                // gets the same list instances.
                                OracleSchema.Tablespaces = Tablespaces;
                                OracleSchema.Profiles = Profiles;
                                Frame = OracleSchema;
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show(this, ex.Message, ex.Source,
                                    MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                            finally
                            {
                                // Disposes the adapter and command before closing the connection,
                                // whether or not the queries succeeded.
                                if (adapter != null)
                                    adapter.Dispose();
                                if (command != null)
                                    command.Dispose();
                                if (connection != null)
                                    connection.Close();
                            }
                        }
                        else
                            if (Frame == OracleSchema)
                            {
                                // The case-sensitive comparison means passwords that differ only
                                // in case are rejected.
                                if (String.Compare(OracleSchema.Password, OracleSchema.RePassword, false) != 0)
                                {
                                    MessageBox.Show(this, "Passwords does not match.", "Error", 
                                        MessageBoxButton.OK, MessageBoxImage.Error);
                                    return;
                                }
                                if (OracleSchema.Password.Length == 0)
                                {
                                    MessageBox.Show(this, "Password is empty.", "Error", 
                                        MessageBoxButton.OK, MessageBoxImage.Error);
                                    return;
                                }

                                // Upper-casing matches how Oracle stores unquoted names, since the
                                // user is later written as a quoted, case-sensitive identifier.
                                string user = OracleSchema.User.Trim().ToUpper().Replace("\"", "\"\"");
                                // The raw password goes to the setup program; the escaped copy
                                // doubles double quotes for the quoted identified by clause and
                                // connection strings.
                                OracleSchemaPassword = (OracleSchemaRawPassword =
                                    OracleSchema.Password).Replace("\"", "\"\"");
                                System.Data.OracleClient.OracleConnection connection = null;
                                System.Data.OracleClient.OracleCommand command = null;
                                try
                                {
                                    connection = new System.Data.OracleClient.OracleConnection(
                                        OracleConnection + ";User Id=\"" + OracleSysUser + 
                                        "\";Password=\"" + OracleSysPassword + "\";Pooling=false");
                                    connection.Open();

                                    command = connection.CreateCommand();
                                    command.CommandType = CommandType.Text;

                                    // Compares with upper(username) so the check matches the
                                    // upper-cased name; single quotes are doubled for the string
                                    // literal.
                                    command.CommandText = "select count(*) from all_users where upper(username)='" + user.Replace("'", "''") + "'";
                                    // Convert is used instead of a cast because the Oracle
                                    // provider returns count(*) as a decimal rather than an int.
                                    int count = Convert.ToInt32(command.ExecuteScalar());

                                    if (count == 0)
                                    {
                                        // Only a new user is created; tablespace and profile are
                                        // trimmed and upper-cased to match the names read from the
                                        // dictionary views.
                                        command.CommandText =
                                            "create user \"" + user + "\" identified by \"" + 
                                            OracleSchemaPassword + "\" default tablespace \"" +
                                            OracleSchema.Tablespace.Trim().ToUpper() + "\" profile \"" + 
                                            OracleSchema.Profile.Trim().ToUpper() + "\"";
                                        command.ExecuteNonQuery();
                                    }
                                    else
                                        if (MessageBox.Show(this, "User already exists. Continue ?", "Warining",
                                            MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                                            return;

                                    // Progress appears only after the user exists or the user
                                    // agreed to reuse one, so Cancel on the prompt leaves
                                    // OracleSchema shown.
                                    Progress.ProgressBar.Minimum = 0;
                                    Progress.ProgressBar.Maximum = 1;
                                    Progress.ProgressBar.Value = 0;
                                    Frame = Progress;
                                    CommandManager.InvalidateRequerySuggested();
                                    DoEvents();

                                    // The grants run for new and existing users alike; they give
                                    // the new account the rights the script needs to create its
                                    // objects.
                                    command.CommandText =
                                        "grant connect to \"" + user + "\"";
                                    command.ExecuteNonQuery();
                                    command.CommandText =
                                        "grant create sequence to \"" + user + "\"";
                                    command.ExecuteNonQuery();
                                    command.CommandText =
                                        "grant create table to \"" + user + "\"";
                                    command.ExecuteNonQuery();
                                    command.CommandText =
                                        "grant create procedure to \"" + user + "\"";
                                    command.ExecuteNonQuery();
                                    command.CommandText =
                                        "grant create view to \"" + user + "\"";
                                    command.ExecuteNonQuery();
                                    command.CommandText =
                                        "grant unlimited tablespace to \"" + user + "\"";
                                    command.ExecuteNonQuery();

                                    // let oracle process command
                                    connection.Close();
                                    // The script is run as the new user so that its tables,
                                    // sequences and code are created in that user's schema.
                                    connection.ConnectionString =
                                        OracleConnection + ";User Id=\"" + user +
                                        "\";Password=\"" + OracleSchemaPassword + "\";Pooling=false";
                                    connection.Open();

                                    StringBuilder text = new StringBuilder();
                                    using (StreamReader reader = new StreamReader(Path.Combine(
                                        AppDomain.CurrentDomain.BaseDirectory, "Oracle.sql")))
                                    {
                                        Progress.ProgressBar.Maximum = reader.BaseStream.Length;
                                        while (!reader.EndOfStream)
                                        {
                                            string line = reader.ReadLine();
                                            // Empty lines and prompt lines are skipped, so prompt
                                            // lines never become part of a statement.
                                            if (line.Length == 0 ||
                                                line.StartsWith("prompt", StringComparison.InvariantCultureIgnoreCase))
                                                continue;

                                            // The first line of a file only starts the buffer; a
                                            // statement is sent when the next statement's first
                                            // line appears.
                                            if (text.Length > 0)
                                            {
                                                // && binds tighter than ||, so a begin line ends the
                                                // buffer only when the buffer does not start with
                                                // declare; e.g. declare, v number;, begin, ...; end;
                                                // stays one anonymous block.
                                                if (line.StartsWith("create", StringComparison.InvariantCultureIgnoreCase) ||
                                                    line.StartsWith("alter", StringComparison.InvariantCultureIgnoreCase) ||
                                                    line.StartsWith("declare", StringComparison.InvariantCultureIgnoreCase) ||
                                                    line.StartsWith("begin", StringComparison.InvariantCultureIgnoreCase) &&
                                                    !text.ToString().StartsWith("declare", StringComparison.InvariantCultureIgnoreCase))
                                                {
                                                    // Carriage returns become spaces so only line feeds
                                                    // separate lines in the text sent to the server.
                                                    string script = text.Replace('\r', ' ').ToString();
                                                    // Blocks and create or replace units keep their
                                                    // semicolons because they belong to PL/SQL syntax;
                                                    // other statements have every semicolon turned into
                                                    // a space, e.g. "create table t (id number);" is
                                                    // sent without the trailing one.
                                                    command.CommandText = script.StartsWith("create or replace",
                                                        StringComparison.InvariantCultureIgnoreCase) ||
                                                        script.StartsWith("declare",
                                                        StringComparison.InvariantCultureIgnoreCase) ||
                                                        script.StartsWith("begin",
                                                        StringComparison.InvariantCultureIgnoreCase) ?
                                                        script : script.Replace(';', ' ');
                                                    command.ExecuteNonQuery();

                                                    text.Length = 0;
                                                    Progress.ProgressBar.Value = reader.BaseStream.Position;
                                                    DoEvents();
                                                }
                                            }

                                            // The line that triggered a flush starts the next
                                            // statement, because the buffer is cleared before this
                                            // append.
                                            text.AppendLine(line);
                                        }
                                    }
                                    // Sends the last buffered statement, which no later keyword
                                    // line flushed.
                                    if (text.Length > 0)
                                    {
                                        Progress.ProgressBar.Value = Progress.ProgressBar.Maximum;
                                        DoEvents();

                                        string script = text.Replace('\r', ' ').ToString();
                                        command.CommandText = script.StartsWith("create or replace",
                                            StringComparison.InvariantCultureIgnoreCase) ||
                                            script.StartsWith("declare",
                                            StringComparison.InvariantCultureIgnoreCase) ||
                                            script.StartsWith("begin",
                                            StringComparison.InvariantCultureIgnoreCase) ?
                                            script : script.Replace(';', ' ');
                                        command.ExecuteNonQuery();
                                    }

                                    // Here the connection is the data source only and the login is
                                    // stored separately; the password already has double quotes
                                    // doubled, so only single quotes are doubled for the literal.
                                    command.CommandText =
                                        "update datasource set connection = '" + OracleConnection.Replace("'", "''") +
                                        ";Pooling=true', default_login='User Id=\"" + user.Replace("'", "''") + 
                                        "\";Password=\"" + OracleSchemaPassword.Replace("'", "''") + "\"'" +
                                        ", provider='System.Data.OracleClient' where ref_object = 2";
                                    command.ExecuteNonQuery();


                                    // Same end sequence as SQL Server: the button becomes Finish
                                    // and the commands are re-evaluated.
                                    Next.Content = "Finish";
                                    Frame = Finish;
                                    CommandManager.InvalidateRequerySuggested();
                                    DoEvents();
                                }
                                catch (Exception ex)
                                {
                                    MessageBox.Show(this, ex.Message, ex.Source,
                                        MessageBoxButton.OK, MessageBoxImage.Error);
                                    // Returns from Progress to the schema page on error; objects
                                    // created before the error are left in place.
                                    Frame = OracleSchema;
                                }
                                finally
                                {
                                    if (command != null)
                                        command.Dispose();
                                    if (connection != null)
                                        connection.Close();
                                }
                            }
                            else
                                if (Frame == Finish)
                                {
                                    // Next on Finish ends the app; WindowClosed then decides
                                    // whether to launch setup.
                                    App.Current.Shutdown();
                                }
        }

        private void WindowClosed(object sender, EventArgs e)
        {
            // Only a run that reached Finish, with the Finish page's Setup set, starts the setup
            // program.
            if (Frame == Finish && Finish.Setup)
            {
                using (Process setup = new Process())
                {
                    string path = AppDomain.CurrentDomain.BaseDirectory;
                    // Takes the parent of the application directory, e.g. "C:\App\Bin\" gives
                    // "C:\App\Bin" and then "C:\App", and "C:\App\Bin" also gives "C:\App".
                    path = path[path.Length - 1] == '\\' ? Path.GetDirectoryName(Path.GetDirectoryName(path)) : Path.GetDirectoryName(path);

                    setup.StartInfo = new ProcessStartInfo(Path.Combine(path, "ObnoLia.Service.Setup.exe"));
                    // Each double quote in a value becomes three so it survives inside the quoted
                    // argument; catalog and authentication stay empty for Oracle.
                    setup.StartInfo.Arguments =
                        "/database=" + (Welcome.Database == 0 ? "oracle" : "sqlserver") +
                        " /connection=\"" + (Welcome.Database == 0 ?
                            OracleConnect.Connection.Replace("\"", "\"\"\"") :
                            SQLConnect.Connection.Replace("\"", "\"\"\"")) + "\" /login=\"" +
                        (Welcome.Database == 0 ?
                            OracleSchema.User.Trim().Replace("\"", "\"\"\"") :
                            SQLSchema.User.Trim().Replace("\"", "\"\"\"")) + "\" /password=\"" +
                        (Welcome.Database == 0 ?
                            OracleSchemaRawPassword.Replace("\"", "\"\"\"") :
                            SQLSchemaRawPassword.Replace("\"", "\"\"\"")) +
                        "\" /catalog=\"" +
                        (Welcome.Database == 0 ?
                            String.Empty :
                            SQLSchema.Database.Trim().Replace("\"", "\"\"\"")) +
                        "\" /authentication=\"" +
                        (Welcome.Database == 0 ? String.Empty : 
                            SQLSchema.Authentication.ToString()) + "\"";
                    setup.StartInfo.WorkingDirectory = path;
                    // Start failures, such as a missing program, are ignored since the window is
                    // already closing.
                    try { setup.Start(); }
                    catch { }
                }
            }
        }

        private void NextCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Next is blocked during Progress, and on each input page until its required field is
            // non-empty; the SQL database and Oracle user are trimmed first.
            e.CanExecute = (Frame != Progress) &&
                ((Frame != SQLConnect) || (SQLConnect.Connection.Length > 0)) &&
                ((Frame != OracleConnect) || (OracleConnect.Connection.Length > 0)) &&
                ((Frame != SQLSchema) || (SQLSchema.Database.Trim().Length > 0)) &&
                ((Frame != OracleSchema) || (OracleSchema.User.Trim().Length > 0));
        }

        private void CancelExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Cancel asks first and shuts the app down only on OK.
            if (MessageBox.Show(this, "Do you wish to quit wizard now ?", "Confirmation", 
                MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
                App.Current.Shutdown();
        }

        private void CancelCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Cancel is blocked during Progress so the install is not cut off between statements.
            e.CanExecute = (Frame != Finish) && (Frame != Progress);
        }

        /// <summary>
        /// Pumps the dispatcher queue once by running a nested frame until a Background-priority
        /// callback ends it, so pending rendering and input are handled first.
        /// </summary>
        private void DoEvents()
        {
            DispatcherFrame frame = new DispatcherFrame();

            // Background is a low priority, so queued layout and render work runs before ExitFrame
            // stops the frame.
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                new DispatcherOperationCallback(ExitFrame), frame);

            // Blocks here, processing messages, until ExitFrame sets Continue to false.
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Ending the frame makes PushFrame in DoEvents return.
        /// </summary>
        private object ExitFrame(object f)
        {
            ((DispatcherFrame)f).Continue = false;

            return null;
        }

        /// <summary>
        /// Set by the Oracle connect step and reused by the schema step: the data source string and
        /// the connect account, with double quotes doubled.
        /// </summary>
        private string OracleConnection;
        private string OracleSysUser;
        private string OracleSysPassword;
        private string OracleSchemaPassword;
        private string OracleSchemaRawPassword;

        /// <summary>
        /// Set by the SQL Server connect step and reused by the schema step; the connection holds
        /// only the data source, and the credentials have double quotes doubled.
        /// </summary>
        private string SQLConnection;
        private string SQLSysUser;
        private string SQLSysPassword;
        private string SQLSchemaPassword;
        private string SQLSchemaRawPassword;

        /// <summary>
        /// Static and replaced on each Oracle connect, so they hold the names read most recently by
        /// any window.
        /// </summary>
        internal static List<string> Tablespaces;
        internal static List<string> Profiles;
    }
}
