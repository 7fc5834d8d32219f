// Stand-in for the HPC web service of a cluster, which cannot be had here. It listens on
// loopback, keeps jobs, tasks, environment variables and nodes in memory and answers the routes
// that AzureHpcWebApi calls, in the XML data contracts that library reads and writes.
// Start: mono bin/HpcWebService.exe [port] [user] [password] [nodeCount]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using AzureHpcWebApi;

namespace HpcWebService
{
    public class Job
    {
        public Dictionary<string, string> Props = new Dictionary<string, string>();
        public List<Dictionary<string, string>> Tasks = new List<Dictionary<string, string>>();
        public Dictionary<string, string> EnvVariables = new Dictionary<string, string>();
        public string CancelMessage;
    }

    public class HpcWebService
    {
        const int PageSize = 2;
        readonly HttpListener listener = new HttpListener();
        readonly string user, password;
        public readonly Dictionary<int, Job> Jobs = new Dictionary<int, Job>();
        public readonly List<Dictionary<string, string>> Nodes = new List<Dictionary<string, string>>();

        public HpcWebService(int port, string user, string password, int nodeCount)
        {
            this.user = user;
            this.password = password;
            listener.Prefixes.Add(String.Format("http://127.0.0.1:{0}/WindowsHPC/", port));
            listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
            for (int i = 1; i <= nodeCount; i++)
            {
                Nodes.Add(new Dictionary<string, string> {
                    { "Name", String.Format("NODE{0:000}", i) }, { "State", "Online" }, { "Reachable", "True" },
                    { "NumCores", (4 * i).ToString() }, { "NumSockets", i.ToString() },
                    { "CpuSpeed", "2400" }, { "MemorySize", (8192 * i).ToString() } });
            }
        }

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8090;
            HpcWebService service = new HpcWebService(port, args.Length > 1 ? args[1] : "hpcuser",
                args.Length > 2 ? args[2] : "hpcpass", args.Length > 3 ? int.Parse(args[3]) : 3);
            service.Start();
            Console.WriteLine("HPC web service on http://127.0.0.1:{0}/WindowsHPC/<cluster>", port);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            listener.BeginGetContext(OnContext, null);
        }

        public void Stop()
        {
            listener.Close();
        }

        void OnContext(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnContext, null);
            }
            catch (Exception)
            {
                return;
            }

            HttpListenerResponse response = context.Response;
            try
            {
                HttpListenerBasicIdentity identity = context.User == null ? null : context.User.Identity as HttpListenerBasicIdentity;
                if (identity == null || identity.Name != user || identity.Password != password)
                {
                    response.StatusCode = 401;
                    response.AddHeader("WWW-Authenticate", "Basic realm=\"hpc\"");
                }
                else
                {
                    lock (Jobs)
                    {
                        Answer(context.Request, response);
                    }
                }
            }
            catch (Exception x)
            {
                Fault(response, 500, x.Message);
            }

            response.Close();
        }

        void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            Match route = Regex.Match(request.Url.AbsolutePath, @"^/WindowsHPC/[^/]+/(Jobs|Nodes|Job/(\d+)(/\w+)?)$");
            string action = route.Groups[3].Value;
            Job job = null;
            if (route.Groups[2].Success && !Jobs.TryGetValue(int.Parse(route.Groups[2].Value), out job))
            {
                Fault(response, 404, "Job " + route.Groups[2].Value + " does not exist.");
                return;
            }

            if (route.Groups[1].Value == "Jobs" && request.HttpMethod == "POST")
            {
                int id = Jobs.Count + 1;
                Jobs[id] = new Job();
                Jobs[id].Props["Id"] = id.ToString();
                Jobs[id].Props["State"] = "Configuring";
                Jobs[id].Props["Name"] = "";
                Jobs[id].Props["Priority"] = "Normal";
                Jobs[id].Props["UnitType"] = "Core";
                Write(response, typeof(int), id);
            }
            else if (route.Groups[1].Value == "Nodes" && request.HttpMethod == "GET")
            {
                int start = request.QueryString["QueryId"] == null ? 0 : int.Parse(request.QueryString["QueryId"]);
                if (start + PageSize < Nodes.Count)
                {
                    response.AddHeader(HttpUtils.ContinuationHeader, (start + PageSize).ToString());
                }

                Write(response, typeof(RestRow[]), Nodes.Skip(start).Take(PageSize)
                    .Select(n => new RestRow { Props = ToRestProps(n, null) }).ToArray());
            }
            else if (job != null && action == "" && request.HttpMethod == "GET")
            {
                string names = request.QueryString["Properties"];
                Write(response, typeof(RestProp[]), ToRestProps(job.Props, names == null ? null : names.Split(',')));
            }
            else if (job != null && action == "/Tasks" && request.HttpMethod == "POST")
            {
                job.Tasks.Add(ReadProps(request));
                Write(response, typeof(int), job.Tasks.Count);
            }
            else if (job != null && action == "/EnvVariables" && request.HttpMethod == "POST")
            {
                foreach (KeyValuePair<string, string> variable in ReadProps(request))
                {
                    job.EnvVariables[variable.Key] = variable.Value;
                }
            }
            else if (job != null && action == "/Submit" && request.HttpMethod == "POST")
            {
                foreach (KeyValuePair<string, string> prop in ReadProps(request))
                {
                    job.Props[prop.Key] = prop.Value;
                }

                job.Props["State"] = "Queued";
            }
            else if (job != null && action == "/Cancel" && request.HttpMethod == "POST")
            {
                job.CancelMessage = (string)new DataContractSerializer(typeof(string)).ReadObject(request.InputStream);
                job.Props["State"] = "Canceled";
            }
            else
            {
                Fault(response, 404, "No route for " + request.HttpMethod + " " + request.Url.AbsolutePath);
            }
        }

        static RestProp[] ToRestProps(Dictionary<string, string> props, string[] names)
        {
            return props.Where(p => names == null || names.Contains(p.Key))
                .Select(p => new RestProp { Name = p.Key, Value = p.Value }).ToArray();
        }

        static Dictionary<string, string> ReadProps(HttpListenerRequest request)
        {
            RestProp[] props = (RestProp[])new DataContractSerializer(typeof(RestProp[])).ReadObject(request.InputStream);
            return props.ToDictionary(p => p.Name, p => p.Value);
        }

        static void Fault(HttpListenerResponse response, int code, string message)
        {
            response.StatusCode = code;
            Write(response, typeof(HpcWebServiceFault), new HpcWebServiceFault(code, message));
        }

        static void Write(HttpListenerResponse response, Type type, object body)
        {
            MemoryStream buffer = new MemoryStream();
            new DataContractSerializer(type).WriteObject(buffer, body);
            response.ContentType = "application/xml; charset=utf-8";
            response.ContentLength64 = buffer.Length;
            buffer.WriteTo(response.OutputStream);
        }
    }
}
