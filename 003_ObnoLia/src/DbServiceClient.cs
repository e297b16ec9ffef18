/*
 * WCF proxy for IDbService: every member forwards its arguments unchanged to the ClientBase
 * channel and returns the service's answer, adding no logic of its own. Open returns a ulong id,
 * and GetState, Execute, Read, Cancel and Close take such an id, while OpenExecute takes a
 * connection and a command in one call. Every operation except GetProviders and GetRoles also has
 * a Begin/End pair in the asynchronous pattern. There, the IAsyncResult from a Begin call must be
 * passed to the matching End call to get the result or the fault.
 */
using System;
using System.Xml.Serialization;
using System.ServiceModel;
namespace ObnoLia
{
public class DbServiceClient : System.ServiceModel.ClientBase<IDbService>, IDbService
{
	/// <summary>
	/// The constructors map onto ClientBase. With no argument or a configuration name, the endpoint
	/// comes from the application configuration, and an optional address overrides it; the binding
	/// overload needs no configuration.
	/// </summary>
	public DbServiceClient()
	{
	}
	public DbServiceClient(string endpointConfigurationName) : base(endpointConfigurationName)
	{
	}
	public DbServiceClient(string endpointConfigurationName, string remoteAddress) : base(endpointConfigurationName, remoteAddress)
	{
	}
	public DbServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : base(endpointConfigurationName, remoteAddress)
	{
	}
	public DbServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : base(binding, remoteAddress)
	{
	}
	public bool CheckAccess(string command)
	{
		// Like every synchronous member below, the call blocks until the service replies, and a
		// communication or service fault arrives as an exception thrown from the channel.
		return Channel.CheckAccess(command);
	}
	public ulong Open(MetaConnection connection)
	{
		return Channel.Open(connection);
	}
	public DbState GetState(ulong id)
	{
		return Channel.GetState(id);
	}
	public DbResult Execute(ulong id, MetaCommand command)
	{
		return Channel.Execute(id, command);
	}
	public DbResult OpenExecute(MetaConnection connection, MetaCommand command)
	{
		return Channel.OpenExecute(connection, command);
	}
	public DbResult Read(ulong id)
	{
		return Channel.Read(id);
	}
	/// <summary>
	/// Returns at once; callback runs when the reply arrives, and state comes back as the
	/// IAsyncResult's AsyncState.
	/// </summary>
	public System.IAsyncResult BeginCheckAccess(string command, System.AsyncCallback callback, object state)
	{
		return Channel.BeginCheckAccess(command, callback, state);
	}
	public bool EndCheckAccess(System.IAsyncResult result)
	{
		return Channel.EndCheckAccess(result);
	}
	public System.IAsyncResult BeginOpen(MetaConnection connection, System.AsyncCallback callback, object state)
	{
		return Channel.BeginOpen(connection, callback, state);
	}
	public ulong EndOpen(System.IAsyncResult result)
	{
		return Channel.EndOpen(result);
	}
	public System.IAsyncResult BeginGetState(ulong id, System.AsyncCallback callback, object state)
	{
		return Channel.BeginGetState(id, callback, state);
	}
	public DbState EndGetState(System.IAsyncResult result)
	{
		return Channel.EndGetState(result);
	}
	public System.IAsyncResult BeginExecute(ulong id, MetaCommand command, System.AsyncCallback callback, object state)
	{
		return Channel.BeginExecute(id, command, callback, state);
	}
	public DbResult EndExecute(System.IAsyncResult result)
	{
		return Channel.EndExecute(result);
	}
	public System.IAsyncResult BeginOpenExecute(MetaConnection connection, MetaCommand command, System.AsyncCallback callback, object state)
	{
		return Channel.BeginOpenExecute(connection, command, callback, state);
	}
	public DbResult EndOpenExecute(System.IAsyncResult result)
	{
		return Channel.EndOpenExecute(result);
	}
	public System.IAsyncResult BeginRead(ulong id, System.AsyncCallback callback, object state)
	{
		return Channel.BeginRead(id, callback, state);
	}
	public DbResult EndRead(System.IAsyncResult result)
	{
		return Channel.EndRead(result);
	}
	/// <summary>
	/// Cancel and Close return void, so this client gets no result back from them, whatever
	/// returnData holds.
	/// </summary>
	public void Cancel(ulong id, bool returnData)
	{
		Channel.Cancel(id, returnData);
	}
	public void Close(ulong id, bool returnData)
	{
		Channel.Close(id, returnData);
	}
	public string[] GetProviders()
	{
		return Channel.GetProviders();
	}
	public string[] GetRoles()
	{
		return Channel.GetRoles();
	}
	public System.IAsyncResult BeginCancel(ulong id, bool returnData, System.AsyncCallback callback, object state)
	{
		return Channel.BeginCancel(id, returnData, callback, state);
	}
	public void EndCancel(System.IAsyncResult result)
	{
		Channel.EndCancel(result);
	}
	public System.IAsyncResult BeginClose(ulong id, bool returnData, System.AsyncCallback callback, object state)
	{
		return Channel.BeginClose(id, returnData, callback, state);
	}
	public void EndClose(System.IAsyncResult result)
	{
		Channel.EndClose(result);
	}
}
}
