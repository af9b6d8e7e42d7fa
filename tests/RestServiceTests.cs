/*
 * Tests the REST service base against a live HTTP endpoint and the registry. A nested contract
 * class is started and called over HTTP through Send, and the tests check port choice, URI
 * registration, CORS answers, the generated HTML docs, installed-service lookup, argument parsing
 * and process start. Each test instance uses its own service id. Its field initializers record
 * which parent registry keys and which origins value already existed, so Dispose removes only what
 * the test made and restores the origins value. xUnit builds and disposes a fresh instance per
 * test, so this snapshot is taken once per test.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Oblerio.ToolCommunicationServer;
using Oblerio.ToolCommunicationServer.RestService;
using Xunit;
using Registry = Oblerio.ToolCommunicationServer.RestService.Registry;

public class RestServiceTests : IDisposable
{
    const string BaseKey = @"SOFTWARE\OBLERIO Software\OBLERIO Tool Gateway Service";
    const string OriginsValue = "AllowedAccessControlOrigins";
    /// <summary>
    /// A new GUID per instance keeps this run's registry entries apart from those of other tests
    /// and earlier runs.
    /// </summary>
    readonly string _id = "RestServiceTests-" + Guid.NewGuid().ToString("N");
    // Mono makes the SOFTWARE key itself whenever it is looked up, so only the keys below it count.
    static readonly string[] BaseKeys = { BaseKey, @"SOFTWARE\OBLERIO Software" };
    /// <summary>
    /// These counts are taken when the instance is built, before a test writes anything, so they
    /// show which parent keys the test itself will create.
    /// </summary>
    readonly int _newUserKeys = NewKeyCount(Microsoft.Win32.Registry.CurrentUser);
    readonly int _newMachineKeys = NewKeyCount(MachineRoot());
    /// <summary>
    /// This is null when the base key or the value is missing, and Dispose then deletes the value
    /// rather than restoring it.
    /// </summary>
    readonly object _origins = MachineRoot().OpenSubKey(BaseKey)?.GetValue(OriginsValue);

    /// <summary>
    /// Single instance mode makes WCF send every call to this one object, so the project stored by
    /// Open is what GetOpenProject later returns.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    class Configurator : RestServiceBase, IConfigurator
    {
        ProjectData _project;

        public Configurator(string id) : base(id, typeof(IConfigurator)) { }

        public ResultItem Open(ProjectData request)
        {
            _project = request;
            return new ResultItem(ResultCode.Success);
        }

        public ProjectData GetOpenProject() => _project;

        public Stream GetApiDocumentationHtml() =>
            new ContractDocumentationRenderer().Render(new ContractDocumenter().Document<IConfigurator>());
    }

    [Fact]
    public void StartServesTheContractOnTheFirstFreePortAndRegistersItsUri()
    {
        var first = new Configurator(_id);
        var second = new Configurator(_id);
        first.Start();
        second.Start();
        // Both instances share one service id, and the test expects the second to bind a higher
        // port than the first, with both at or above 12345.
        Assert.True(first.OpenedPort >= 12345 && second.OpenedPort > first.OpenedPort);
        Assert.Equal($"http://localhost:{first.OpenedPort}/api/v1/", first.Uri);

        var json = "{\"path\":\"project.dali\",\"uri\":\"projects-7\",\"deviceIpAddress\":\"127.0.0.1\"," +
                   "\"callbackRestUri\":\"callback\",\"deviceId\":\"750-8212\"}";
        Assert.Equal("{\"result\":\"Success\"}", Send("POST", first.Uri + "OpenProject", json).Body);
        var project = Send("GET", first.Uri + "OpenProject").Body;
        // Each "key":"value" pair is looked for on its own because the response's field order need
        // not match. Splitting on commas only works because no value here contains one.
        foreach (var pair in json.Trim('{', '}').Split(','))
        {
            Assert.Contains(pair, project);
        }

        var registry = new BaseRegistry();
        // The lookup is keyed by service id and the instance GUID's string form.
        Assert.Equal(first.Uri, registry.FindServiceUri(_id, first.Guid.ToString()));
        Assert.Equal(new[] { first.Guid, second.Guid }.Select(x => x.ToString()).OrderBy(x => x),
            registry.FindServiceInstanceIds(_id).OrderBy(x => x));
        Assert.Contains(registry.FindServiceInstanceIds(), x =>
            string.Equals(x.ServiceId, _id, StringComparison.OrdinalIgnoreCase) && x.InstanceId == second.Guid.ToString());
        first.Stop();
        second.Stop();
        first.Dispose();
        // The assertions expect that after both stops and disposing the first, neither instance is
        // still registered.
        Assert.Null(registry.FindServiceUri(_id, first.Guid.ToString()));
        Assert.Empty(registry.FindServiceInstanceIds(_id));
    }

    [Fact]
    public void AllowedOriginGetsCorsHeadersAndPreflightAnswersTheAllowedMethod()
    {
        // Origins are stored as one value separated by "; ", and the service reads it when
        // handling requests.
        new Registry(_id).SetAllowedAccessControlOrigins("http://other.test; http://allowed.test");
        var service = new Configurator(_id);
        service.Start();
        var allowed = Send("POST", service.Uri + "OpenProject", "{}", "Origin", "http://allowed.test");
        // An origin that is not listed still gets a successful response, just without the
        // Allow-Origin header.
        var foreign = Send("POST", service.Uri + "OpenProject", "{}", "Origin", "http://foreign.test");
        // This is a CORS preflight. It sends no body and asks about POST with a content-type
        // header, which the service is expected to echo back.
        var preflight = Send("OPTIONS", service.Uri + "OpenProject", null, "Origin", "http://allowed.test",
            "Access-Control-Request-Method", "POST", "Access-Control-Request-Headers", "content-type");
        service.Stop();

        Assert.Equal("http://allowed.test", allowed.Headers["Access-Control-Allow-Origin"]);
        Assert.Null(foreign.Headers["Access-Control-Allow-Origin"]);
        Assert.Equal(HttpStatusCode.OK, preflight.Status);
        Assert.Equal("", preflight.Body);
        Assert.Equal("POST", preflight.Headers["Access-Control-Allow-Methods"]);
        Assert.Equal("content-type", preflight.Headers["Access-Control-Allow-Headers"]);
        Assert.Equal("http://allowed.test", preflight.Headers["Access-Control-Allow-Origin"]);
    }

    [Fact]
    public void DocListsEachUriTemplateWithMethodsParametersAndResults()
    {
        var service = new Configurator(_id);
        service.Start();
        var doc = Send("GET", service.Uri + "doc");
        service.Stop();

        Assert.StartsWith("text/html", doc.Headers["Content-Type"]);
        Assert.Contains(".contract-operation {", doc.Body);
        Assert.Contains("<span class=\"method method-post\">POST</span> <span class=\"uri\">OpenProject</span> " +
            "<span class=\"paramlist\">(<span class=\"param\">request</span>)</span> : <span class=\"type\">ResultItem</span>", doc.Body);
        Assert.Contains("<span class=\"method method-get\">GET</span> <span class=\"uri\">OpenProject</span> " +
            "<span class=\"paramlist\">()</span> : <span class=\"type\">ProjectData</span>", doc.Body);
        Assert.Contains("<span class=\"method method-get\">GET</span> <span class=\"uri\">doc</span> " +
            "<span class=\"paramlist\">()</span> : <span class=\"type\">Stream</span>", doc.Body);
        Assert.Contains("<span class=\"param\">deviceIpAddress</span> : <span class=\"type\">String</span>", doc.Body);
        // The operation's ToString gives the method, the template and the parameter names. For
        // projects/{id} that is "GET projects/{id} ( id)".
        Assert.Equal("GET projects/{id} ( id)", new ContractDocumenter().Document<IProjects>().Single().Operations.Single().ToString());
    }

    [ServiceContract]
    public interface IProjects
    {
        [OperationContract, WebInvoke(Method = "GET", UriTemplate = "projects/{id}")]
        ProjectData Get(string id);
    }

    [Fact]
    public void InstalledServicesAreReadFromTheInstallKey()
    {
        // This writes straight into the 32-bit machine view under the base key, and Clean deletes
        // it after the test.
        using (var key = MachineRoot().CreateSubKey(BaseKey + "\\" + _id))
        {
            key.SetValue("Path", "/opt/tool/Tool.exe");
            key.SetValue("Name", "Tool");
        }
        var registry = new BaseRegistry();
        var service = registry.GetInstalledService(_id);

        Assert.Equal(("/opt/tool/Tool.exe", "Tool"), (service.ExecutablePath, service.ServiceName));
        Assert.Contains(registry.GetInstalledServices(), x =>
            string.Equals(x.ServiceId, _id, StringComparison.OrdinalIgnoreCase) && x.ExecutablePath == "/opt/tool/Tool.exe");
        Assert.Null(registry.GetInstalledService(_id + "-missing"));
    }

    [Theory]
    [InlineData("/ServiceId=", true)]
    [InlineData("--serviceid=", true)]
    [InlineData("/InstanceId=", false)]
    public void ParseServiceGuidReadsTheServiceIdArgumentOrMakesANewGuid(string prefix, bool found)
    {
        var guid = Guid.NewGuid();
        // The GUID follows a prefix. The cases show that both the slash form and the double-dash
        // form, in either casing, are read, while an unrelated argument yields a fresh non-empty
        // GUID.
        var parsed = new[] { "/Other=1", prefix + guid }.ParseServiceGuid();
        Assert.Equal(found, parsed == guid);
        Assert.NotEqual(Guid.Empty, parsed);
    }

    [Fact]
    public void DefaultProcessStarterReportsExitOfTheStartedProgram()
    {
        // This runs /bin/sh, so the test needs a Unix-like host.
        var process = new DefaultProcessStarter().Start("/bin/sh", "-c \"exit 3\"");
        // The test waits up to 30 seconds for the exit before reading the code.
        Assert.True(SpinWait.SpinUntil(() => process.HasExited, 30000));
        Assert.Equal(3, process.ExitCode);
    }

    /// <summary>
    /// The extra headers come as alternating name and value strings. An odd count would index past
    /// the end of the array.
    /// </summary>
    static (HttpStatusCode Status, WebHeaderCollection Headers, string Body) Send(string method, string uri,
        string json = null, params string[] headers)
    {
        var request = (HttpWebRequest)WebRequest.Create(uri);
        request.Method = method;
        request.Timeout = 30000;
        for (int i = 0; i < headers.Length; i += 2)
        {
            request.Headers.Add(headers[i], headers[i + 1]);
        }
        // A body is written only when json is given, so GET and OPTIONS requests go out empty.
        if (json != null)
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            request.ContentType = "application/json";
            using (var stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }
        }
        // GetResponse throws WebException on non-success status codes, so callers only ever get
        // back successful responses.
        using (var response = (HttpWebResponse)request.GetResponse())
        using (var reader = new StreamReader(response.GetResponseStream()))
        {
            return (response.StatusCode, response.Headers, reader.ReadToEnd());
        }
    }

    /// <summary>
    /// This uses the 32-bit view, which on 64-bit Windows maps to the WOW6432Node branch, so tests
    /// and service look in the same place.
    /// </summary>
    static RegistryKey MachineRoot() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);

    // The keys on the way to the base key (deepest first) that are not there before the test.
    static int NewKeyCount(RegistryKey root) => BaseKeys.Count(x => !Exists(root, x));

    static bool Exists(RegistryKey root, string path)
    {
        using (var key = root.OpenSubKey(path))
        {
            return key != null;
        }
    }

    // Removes what the test wrote to the registry: its service key, the keys it made and the allowed origins.
    public void Dispose()
    {
        Clean(Microsoft.Win32.Registry.CurrentUser, _newUserKeys);
        Clean(MachineRoot(), _newMachineKeys);
        // If the test created the base key, Clean has already deleted it along with the value. The
        // old value only needs restoring when the key was already there.
        if (_newMachineKeys == 0)
        {
            using (var key = MachineRoot().OpenSubKey(BaseKey, true))
            {
                if (_origins == null)
                {
                    // Passing false avoids an exception when the value was never written.
                    key.DeleteValue(OriginsValue, false);
                }
                else
                {
                    key.SetValue(OriginsValue, _origins);
                }
            }
        }
    }

    // Leaf first; Mono keeps the parents of a volatile key twice (also under volatile-keys), so a key can take two deletes.
    void Clean(RegistryKey root, int newKeys)
    {
        // Paths are the service key and then the first newKeys base keys, deepest first, so each
        // child goes before its parent. DeleteSubKey refuses keys that still have subkeys. For
        // example, newKeys = 2 deletes BaseKey\id, then BaseKey, then SOFTWARE\OBLERIO Software.
        foreach (var path in new[] { BaseKey + "\\" + _id }.Concat(BaseKeys.Take(newKeys)))
        {
            for (int i = 0; i < 2 && Exists(root, path); i++)
            {
                // Passing false means a key that is already gone causes no exception.
                root.DeleteSubKey(path, false);
            }
        }
    }
}
