// Stand-in for the Windows sign-in of the service's callers (IIS / HTTP.sys Basic authentication against
// Windows accounts), which Mono's WCF host can't do. Wired in by ObnoLia.exe.config: the endpoint asks for
// HTTP Basic credentials, Validator accepts any user name (no password is checked: there are no Windows
// accounts here), and Behavior hands the caller's name to the service as OperationContext.ServiceSecurityContext,
// which Mono leaves empty on this binding (anonymous when no credentials came).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Security;
using System.Text;

namespace SignIn
{
	public class Validator : UserNamePasswordValidator
	{
		public override void Validate(string userName, string password)
		{
			if (String.IsNullOrEmpty(userName))
				throw new SecurityTokenException("A user name is required.");
		}
	}

	public class BehaviorElement : BehaviorExtensionElement
	{
		public override Type BehaviorType
		{
			get { return typeof(Behavior); }
		}

		protected override object CreateBehavior()
		{
			return new Behavior();
		}
	}

	public class Behavior : IServiceBehavior, IDispatchMessageInspector
	{
		public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
		{ }

		public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
		{
			foreach (ChannelDispatcher channel in serviceHostBase.ChannelDispatchers)
				foreach (EndpointDispatcher endpoint in channel.Endpoints)
					endpoint.DispatchRuntime.MessageInspectors.Add(this);
		}

		public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
		{ }

		public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
		{
			string user = null;
			object property;
			if (request.Properties.TryGetValue(HttpRequestMessageProperty.Name, out property))
			{
				string authorization = ((HttpRequestMessageProperty)property).Headers[HttpRequestHeader.Authorization];
				if (authorization != null && authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
				{
					string credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim()));
					user = credentials.Substring(0, Math.Max(0, credentials.IndexOf(':')));
				}
			}
			ServiceSecurityContext security = ServiceSecurityContext.Anonymous;
			if (!String.IsNullOrEmpty(user))
			{
				IIdentity identity = new GenericIdentity(user, "Basic");
				security = new ServiceSecurityContext(new ReadOnlyCollection<IAuthorizationPolicy>(new IAuthorizationPolicy[] { new Policy(identity) }));
				// Mono's ServiceSecurityContext keeps an empty identity of its own.
				FieldInfo field = typeof(ServiceSecurityContext).GetField("primary_identity", BindingFlags.Instance | BindingFlags.NonPublic);
				if (field != null)
					field.SetValue(security, identity);
			}
			if (request.Properties.Security == null)
				request.Properties.Security = new SecurityMessageProperty();
			request.Properties.Security.ServiceSecurityContext = security;
			return null;
		}

		public void BeforeSendReply(ref Message reply, object correlationState)
		{ }
	}

	/// <summary>
	/// Names the signed-in caller, as Windows sign-in does through the "Identities" property.
	/// </summary>
	public class Policy : IAuthorizationPolicy
	{
		private readonly IIdentity m_Identity;
		private readonly string m_Id = Guid.NewGuid().ToString();

		public Policy(IIdentity identity)
		{
			m_Identity = identity;
		}

		public string Id
		{
			get { return m_Id; }
		}

		public ClaimSet Issuer
		{
			get { return ClaimSet.System; }
		}

		public bool Evaluate(EvaluationContext evaluationContext, ref object state)
		{
			evaluationContext.Properties["Identities"] = new List<IIdentity> { m_Identity };
			return true;
		}
	}
}
