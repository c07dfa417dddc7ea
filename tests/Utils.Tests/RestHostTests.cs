/*
 * Starts a WCF REST host on a free port for each test, serving a parts contract. The host is
 * checked against the project's JSON clients, a WCF channel and raw HTTP requests, including CORS
 * headers, the help page and preflight handling. The xUnit constructor opens the host and Dispose
 * aborts it, so no host outlives its test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using RestSharp;
using Utils;
using Xunit;

[DataContract(Namespace = "")]
public class Part { [DataMember] public string Name { get; set; } [DataMember] public int Count { get; set; } }

[ServiceContract]
public interface IParts
{
	[OperationContract, WebGet(UriTemplate = "/parts/{name}")]
	Part GetPart(string name);
	[OperationContract, WebInvoke(Method = "POST", UriTemplate = "/parts")]
	Part AddPart(Part part);
}

/// <summary>
/// Single instance mode is needed because the host is given a ready-made PartsService object.
/// </summary>
[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
public class PartsService : IParts
{
	public Part GetPart(string name) => new Part { Name = name, Count = 3 };
	/// <summary>
	/// Returns the count plus one, so the reply can be told apart from the request.
	/// </summary>
	public Part AddPart(Part part) => new Part { Name = part.Name, Count = part.Count + 1 };
}

public class RestHostTests : IDisposable
{
	readonly string url;
	readonly WebServiceHost host;

	public RestHostTests()
	{
		var port = RESTHostHelpers.FindFreeTcpPort();
		// Operations sit below this base, so a part is fetched at .../parts/parts/{name}.
		url = "http://127.0.0.1:" + port + "/parts";
		host = RESTHostHelpers.InitializeAndStartWebServiceHostWithNiceHelp(port, "parts", new PartsService(), typeof(IParts), new List<IServiceBehavior>(), "Parts", null);
	}

	public void Dispose() => host.Abort();

	/// <summary>
	/// Error statuses arrive as a WebException carrying the response; catching it lets a 404 return
	/// its status, headers and body as well.
	/// </summary>
	static (HttpStatusCode Status, WebHeaderCollection Headers, string Body) Send(string method, string url, string requestedHeaders = null)
	{
		var request = (HttpWebRequest)WebRequest.Create(url);
		request.Method = method;
		request.Timeout = 5000;
		if (requestedHeaders != null)
			request.Headers["Access-Control-Request-Headers"] = requestedHeaders;
		HttpWebResponse response;
		try { response = (HttpWebResponse)request.GetResponse(); }
		catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
		using (response)
		using (var reader = new StreamReader(response.GetResponseStream()))
			return (response.StatusCode, response.Headers, reader.ReadToEnd());
	}

	[Fact]
	public void Host_AnswersJsonClients_CorsAndHelpPage()
	{
		// GetPart always reports a count of 3.
		Assert.Equal(3, new JsonRestClientHelper(() => url) { Timeout = 5000 }.ExecuteGet<Part>("parts/a").Count);

		var post = new RestRequest("parts", Method.POST);
		post.AddParameter("application/json", "{\"Name\":\"b\",\"Count\":1}", ParameterType.RequestBody);
		var added = new JsonRestClientHelperV2(() => url) { Timeout = 5000 }.Execute<Part>(post);
		Assert.True(added.RequestOK);
		// The posted count of 1 comes back as 2.
		Assert.Equal(2, added.Value.Count);

		var channel = RestClientUtils.CreateHttpJsonBindingWithNewScopePerCall<IParts>(TimeSpan.FromSeconds(5), new Uri(url));
		Assert.Equal("c", channel.GetPart("c").Name);

		// A normal reply allows any origin.
		Assert.Equal("*", Send("GET", url + "/parts/d").Headers["Access-Control-Allow-Origin"]);
		// The base address itself serves the HTML help page, which lists the operation templates.
		var help = Send("GET", url);
		Assert.Equal("text/html", help.Headers["Content-Type"]);
		Assert.Contains("/parts/{name}", help.Body);
	}

	[Theory]
	[InlineData("OPTIONS", "x-token", HttpStatusCode.OK, "GET, POST, PUT, DELETE, OPTIONS")]
	[InlineData("GET", null, HttpStatusCode.NotFound, null)]
	public void UnmatchedPath_PreflightAnswered_OtherwiseNotFound(string method, string requestedHeaders, HttpStatusCode status, string allowedMethods)
	{
		// /nothing matches no template.
		var reply = Send(method, url + "/nothing", requestedHeaders);
		Assert.Equal(status, reply.Status);
		Assert.Equal(allowedMethods, reply.Headers["Access-Control-Allow-Methods"]);
		// Preflight echoes the requested headers back; a plain GET gets no CORS allow headers at
		// all.
		Assert.Equal(requestedHeaders, reply.Headers["Access-Control-Allow-Headers"]);
	}

	[Fact]
	public void NonJsonReplyOrNoServer_GivesDefaultAndNotOk()
	{
		// The empty path returns the help page, not JSON, so the first client gives null and the
		// second reports an OK status but a failed request.
		Assert.Null(new JsonRestClientHelper(() => url) { Timeout = 5000 }.ExecuteGet<Part>(""));
		var html = new JsonRestClientHelperV2(() => url) { Timeout = 5000 }.ExecuteGet<Part>("");
		Assert.Equal(HttpStatusCode.OK, html.ResponseCode);
		Assert.False(html.RequestOK);

		// A port that was just found free has no listener, so the request cannot connect.
		var nowhere = "http://127.0.0.1:" + RESTHostHelpers.FindFreeTcpPort();
		Assert.Null(new JsonRestClientHelper(() => nowhere) { Timeout = 5000 }.ExecuteGet<Part>("parts/a"));
		Assert.False(new JsonRestClientHelperV2(() => nowhere) { Timeout = 5000 }.ExecuteGet<Part>("parts/a").DeserializeOk);
	}
}
