using System;
using System.Collections.Generic;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Net;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.ServiceModel.Security.Tokens;

namespace ObnoLia
{
/// <summary>
/// Client credentials whose token manager takes the credentials stored for a service address
/// (clientCredentials type="ObnoLia.ObnoLiaClientCredentials, ObnoLia.Access" in the config).
/// </summary>
public class ObnoLiaClientCredentials : ClientCredentials
{
	public ObnoLiaClientCredentials()
	{
	}
	protected ObnoLiaClientCredentials(ObnoLiaClientCredentials other) : base(other)
	{
	}
	/// <summary>
	/// WCF clones client credentials through CloneCore; without this override the copy would be a
	/// plain ClientCredentials and would lose the cache-backed token manager.
	/// </summary>
	protected override ClientCredentials CloneCore()
	{
		return new ObnoLiaClientCredentials(this);
	}
	public override SecurityTokenManager CreateSecurityTokenManager()
	{
		return new ObnoLiaClientCredentialsSecurityTokenManager(this);
	}
}
/// <summary>
/// Supplies the user name and Windows (SSPI) tokens from credentials cached per service address;
/// an empty NetworkCredential stands for the current user.
/// </summary>
public class ObnoLiaClientCredentialsSecurityTokenManager : ClientCredentialsSecurityTokenManager
{
	/// <summary>
	/// One cache is shared by every manager in the process and keyed by the exact service Uri.
	/// Every access takes a lock on it.
	/// </summary>
	private static Dictionary<Uri, NetworkCredential> m_Cache = new Dictionary<Uri, NetworkCredential>();
	public ObnoLiaClientCredentialsSecurityTokenManager(ClientCredentials credentials) : base(credentials)
	{
	}
	public static void StoreCredentialInCache(Uri target, NetworkCredential credential)
	{
		lock (m_Cache)
		{
			m_Cache[target] = credential;
		}
	}
	public static void RemoveCredentialFromCache(Uri target)
	{
		lock (m_Cache)
		{
			m_Cache.Remove(target);
		}
	}
	public override SecurityTokenProvider CreateSecurityTokenProvider(SecurityTokenRequirement tokenRequirement)
	{
		InitiatorServiceModelSecurityTokenRequirement requirement = tokenRequirement as InitiatorServiceModelSecurityTokenRequirement;
		NetworkCredential credential = null;
		if (requirement != null && requirement.TargetAddress != null)
		{
			lock (m_Cache)
			{
				m_Cache.TryGetValue(requirement.TargetAddress.Uri, out credential);
			}
		}
		if (credential != null)
		{
			if (tokenRequirement.TokenType == SecurityTokenTypes.UserName)
			{
				// A credential with an empty user name sends the current Windows user name with
				// the stored password.
				return new UserNameSecurityTokenProvider(String.IsNullOrEmpty(credential.UserName) ? Environment.UserName : credential.UserName, credential.Password);
			}
			if (tokenRequirement.TokenType == ServiceModelSecurityTokenTypes.SspiCredential)
			{
				// Callers may stay unauthenticated, and the server may only identify the user, not
				// impersonate them.
				return new SspiSecurityTokenProvider(credential, true, TokenImpersonationLevel.Identification);
			}
		}
		// With no stored credential, or for any other token type, the base class uses the
		// configured client credentials.
		return base.CreateSecurityTokenProvider(tokenRequirement);
	}
}
}
