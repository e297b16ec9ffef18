// Client example, a script for Mono's csharp (see README): asks the running service for its providers
// and roles, then runs the named command *.*.sample.demo.items.top and prints its rows.
using System.Data;
using System.ServiceModel;
using System.ServiceModel.Channels;
using ObnoLia;

var binding = new BasicHttpBinding(BasicHttpSecurityMode.TransportCredentialOnly);
binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
// One connection a call: Mono's client reuses kept-alive connections that its listener has dropped.
var custom = new CustomBinding(binding);
custom.Elements.Find<HttpTransportBindingElement>().KeepAliveEnabled = false;
var client = new DbServiceClient(custom, new EndpointAddress("http://127.0.0.1:5558/ObnoLia"));
client.ClientCredentials.UserName.UserName = "user";
print("Providers: " + string.Join(", ", client.GetProviders()));
print("Roles: " + string.Join(", ", client.GetRoles()));

MetaRequest.DefaultClient = client;
var top = new MetaRequest(new MetaConnection("*.*.sample.demo.items"), "top");
top["count"] = 3;
if (top.ExecuteReader()) {
	foreach (DataRow row in top.Table.Rows)
		print(string.Join(" | ", row.ItemArray));
} else {
	print(top.Error);
}
