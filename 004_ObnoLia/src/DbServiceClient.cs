/*
 * Calls a remote IDbService through WCF using only asynchronous Begin/End pairs. Each public
 * method forwards to base.Channel, which ClientBase gets from the CreateChannel override as a
 * DbServiceClientChannel. That channel packs the arguments into an object array and calls
 * BeginInvoke or EndInvoke with the operation name. Open yields a ulong id that GetState, Execute,
 * Read, Cancel and Close take, while OpenExecute sends a connection and a command in one call.
 * Each Begin must be completed by the matching End with the IAsyncResult it returned, which is
 * where a remote fault or communication error is thrown.
 */
namespace ObnoLia {
	public class DbServiceClient : global::System.ServiceModel.ClientBase<IDbService>, IDbService {
		
		/// <summary>
		/// Makes ClientBase use the nested channel below for base.Channel, so each call goes
		/// through its explicit BeginInvoke and EndInvoke.
		/// </summary>
		protected override IDbService CreateChannel() {
			return new DbServiceClientChannel(this);
		}

		/// <summary>
		/// Uses the IDbService endpoint from the application configuration.
		/// </summary>
		public DbServiceClient() {
		}

		public DbServiceClient(string endpointConfigurationName) : 
				base(endpointConfigurationName) {
		}

		/// <summary>
		/// remoteAddress replaces the address given in the named configuration endpoint.
		/// </summary>
		public DbServiceClient(string endpointConfigurationName, string remoteAddress) : 
				base(endpointConfigurationName, remoteAddress) {
		}

		public DbServiceClient(string endpointConfigurationName, global::System.ServiceModel.EndpointAddress remoteAddress)
				: base(endpointConfigurationName, remoteAddress) {
		}

		/// <summary>
		/// Sets up the endpoint in code, without reading the configuration file.
		/// </summary>
		public DbServiceClient(global::System.ServiceModel.Channels.Binding binding, global::System.ServiceModel.EndpointAddress remoteAddress)
				: base(binding, remoteAddress) {
		}

		/// <summary>
		/// The public methods add no logic, so any argument, including null, reaches the channel
		/// unchanged.
		/// </summary>
		public global::System.IAsyncResult BeginCheckAccess(string command, global::System.AsyncCallback callback, object state) {
			return base.Channel.BeginCheckAccess(command, callback, state);
		}
		
		public bool EndCheckAccess(global::System.IAsyncResult result) {
			return base.Channel.EndCheckAccess(result);
		}
		
		public global::System.IAsyncResult BeginOpen(MetaConnection connection, global::System.AsyncCallback callback, object state) {
			return base.Channel.BeginOpen(connection, callback, state);
		}
		
		/// <summary>
		/// The returned id names what was opened and is the key passed to the id-taking calls
		/// below.
		/// </summary>
		public ulong EndOpen(global::System.IAsyncResult result) {
			return base.Channel.EndOpen(result);
		}
		
		public global::System.IAsyncResult BeginGetState(ulong id, global::System.AsyncCallback callback, object state) {
			return base.Channel.BeginGetState(id, callback, state);
		}
		
		public DbState EndGetState(global::System.IAsyncResult result) {
			return base.Channel.EndGetState(result);
		}
		
		/// <summary>
		/// command is typed MetaCommand, so a DbCommand can be passed here.
		/// </summary>
		public global::System.IAsyncResult BeginExecute(ulong id, MetaCommand command, global::System.AsyncCallback callback, object state) {
			return base.Channel.BeginExecute(id, command, callback, state);
		}
		
		public DbResult EndExecute(global::System.IAsyncResult result) {
			return base.Channel.EndExecute(result);
		}
		
		/// <summary>
		/// Unlike Execute, this takes no id, so the connection is described in the same request as
		/// the command.
		/// </summary>
		public global::System.IAsyncResult BeginOpenExecute(MetaConnection connection, MetaCommand command, global::System.AsyncCallback callback, object state) {
			return base.Channel.BeginOpenExecute(connection, command, callback, state);
		}
		
		public DbResult EndOpenExecute(global::System.IAsyncResult result) {
			return base.Channel.EndOpenExecute(result);
		}
		
		public global::System.IAsyncResult BeginRead(ulong id, global::System.AsyncCallback callback, object state) {
			return base.Channel.BeginRead(id, callback, state);
		}
		
		public DbResult EndRead(global::System.IAsyncResult result) {
			return base.Channel.EndRead(result);
		}
		
		public global::System.IAsyncResult BeginCancel(ulong id, bool returnData, global::System.AsyncCallback callback, object state) {
			return base.Channel.BeginCancel(id, returnData, callback, state);
		}
		
		public void EndCancel(global::System.IAsyncResult result) {
			base.Channel.EndCancel(result);
		}
		
		public global::System.IAsyncResult BeginClose(ulong id, bool returnData, global::System.AsyncCallback callback, object state) {
			return base.Channel.BeginClose(id, returnData, callback, state);
		}
		
		public void EndClose(global::System.IAsyncResult result) {
			base.Channel.EndClose(result);
		}

		/// <summary>
		/// Implements the contract by hand on ClientBase's nested ChannelBase. Each name string
		/// must match the contract operation name, because WCF looks the operation up by that
		/// string.
		/// </summary>
		private class DbServiceClientChannel : ChannelBase<IDbService>, ObnoLia.IDbService {
			
			public DbServiceClientChannel(global::System.ServiceModel.ClientBase<IDbService> client) : 
					base(client) {
			}
			
			public global::System.IAsyncResult BeginCheckAccess(string command, global::System.AsyncCallback callback, object asyncState) {
				object[] _args = new object[1];
				_args[0] = command;
				global::System.IAsyncResult _result = base.BeginInvoke("CheckAccess", _args, callback, asyncState);
				return _result;
			}
			
			public bool EndCheckAccess(global::System.IAsyncResult result) {
				// End calls pass an empty array because no operation has out or ref parameters.
				// EndInvoke returns only the reply's return value, which is cast back to the
				// contract type.
				object[] _args = new object[0];
				bool _result = ((bool)(base.EndInvoke("CheckAccess", _args, result)));
				return _result;
			}
			
			public global::System.IAsyncResult BeginOpen(MetaConnection connection, global::System.AsyncCallback callback, object asyncState) {
				object[] _args = new object[1];
				_args[0] = connection;
				global::System.IAsyncResult _result = base.BeginInvoke("Open", _args, callback, asyncState);
				return _result;
			}
			
			public ulong EndOpen(global::System.IAsyncResult result) {
				object[] _args = new object[0];
				// Unboxing needs the reply to hold exactly a ulong, and any other type throws
				// InvalidCastException.
				ulong _result = ((ulong)(base.EndInvoke("Open", _args, result)));
				return _result;
			}
			
			public global::System.IAsyncResult BeginGetState(ulong id, global::System.AsyncCallback callback, object asyncState) {
				object[] _args = new object[1];
				_args[0] = id;
				global::System.IAsyncResult _result = base.BeginInvoke("GetState", _args, callback, asyncState);
				return _result;
			}
			
			public DbState EndGetState(global::System.IAsyncResult result) {
				object[] _args = new object[0];
				DbState _result = ((DbState)(base.EndInvoke("GetState", _args, result)));
				return _result;
			}
			
			public global::System.IAsyncResult BeginExecute(ulong id, MetaCommand command, global::System.AsyncCallback callback, object asyncState) {
				// The array order must follow the parameter order of the contract operation: id
				// first, command second.
				object[] _args = new object[2];
				_args[0] = id;
				_args[1] = command;
				global::System.IAsyncResult _result = base.BeginInvoke("Execute", _args, callback, asyncState);
				return _result;
			}
			
			public DbResult EndExecute(global::System.IAsyncResult result) {
				object[] _args = new object[0];
				DbResult _result = ((DbResult)(base.EndInvoke("Execute", _args, result)));
				return _result;
			}
			
			public global::System.IAsyncResult BeginOpenExecute(MetaConnection connection, MetaCommand command, global::System.AsyncCallback callback, object asyncState) {
				object[] _args = new object[2];
				_args[0] = connection;
				_args[1] = command;
				global::System.IAsyncResult _result = base.BeginInvoke("OpenExecute", _args, callback, asyncState);
				return _result;
			}
			
			public DbResult EndOpenExecute(global::System.IAsyncResult result) {
				object[] _args = new object[0];
				DbResult _result = ((DbResult)(base.EndInvoke("OpenExecute", _args, result)));
				return _result;
			}
			
			public global::System.IAsyncResult BeginRead(ulong id, global::System.AsyncCallback callback, object asyncState) {
				object[] _args = new object[1];
				_args[0] = id;
				global::System.IAsyncResult _result = base.BeginInvoke("Read", _args, callback, asyncState);
				return _result;
			}
			
			public DbResult EndRead(global::System.IAsyncResult result) {
				object[] _args = new object[0];
				DbResult _result = ((DbResult)(base.EndInvoke("Read", _args, result)));
				return _result;
			}
			
			public global::System.IAsyncResult BeginCancel(ulong id, bool returnData, global::System.AsyncCallback callback, object asyncState) {
				object[] _args = new object[2];
				_args[0] = id;
				_args[1] = returnData;
				global::System.IAsyncResult _result = base.BeginInvoke("Cancel", _args, callback, asyncState);
				return _result;
			}
			
			/// <summary>
			/// Cancel and Close return nothing, but EndInvoke must still be called to finish the
			/// call and rethrow any fault.
			/// </summary>
			public void EndCancel(global::System.IAsyncResult result) {
				object[] _args = new object[0];
				base.EndInvoke("Cancel", _args, result);
			}
			
			public global::System.IAsyncResult BeginClose(ulong id, bool returnData, global::System.AsyncCallback callback, object asyncState) {
				object[] _args = new object[2];
				_args[0] = id;
				_args[1] = returnData;
				global::System.IAsyncResult _result = base.BeginInvoke("Close", _args, callback, asyncState);
				return _result;
			}
			
			public void EndClose(global::System.IAsyncResult result) {
				object[] _args = new object[0];
				base.EndInvoke("Close", _args, result);
			}
		}
	}
}
