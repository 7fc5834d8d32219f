/*
 * Starts one in-process HpcWebService on port 8091 and drives the AzureHpcWebApi Scheduler against
 * it over HTTP. Assertions then read the service's Jobs table to see what actually arrived on the
 * server side. InteropTests uses the same service through StartService, so both fixtures share one
 * listener, one set of credentials and one job table.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using AzureHpcWebApi;
using Microsoft.Hpc.Scheduler.Properties;
using NUnit.Framework;

namespace Tests
{
    [TestFixture]
    public class HpcTests
    {
        /// <summary>
        /// Static, so that every fixture in the run reuses one listener and does not try to bind
        /// port 8091 twice.
        /// </summary>
        static HpcWebService.HpcWebService service;

        /// <summary>
        /// One service for every test: Scheduler reads the address once, before its first use.
        /// </summary>
        internal static void StartService()
        {
            // The null check lets StartService be called from OneTimeSetUp and from InteropTests
            // in either order. Only the first call starts anything.
            if (service == null)
            {
                // This must be set before any Scheduler first reads it. The {0} slot is left for
                // the client to fill.
                Environment.SetEnvironmentVariable("AZUREHPC_BASE_ADDRESS", "http://127.0.0.1:8091/WindowsHPC/{0}");
                service = new HpcWebService.HpcWebService(8091, "hpcuser", "hpcpass", 5);
                service.Start();
            }
        }

        [OneTimeSetUp]
        public void Start()
        {
            StartService();
        }

        [Test]
        public void JobLifecycleAgainstTheService()
        {
            Scheduler scheduler = new Scheduler();
            scheduler.Connect("c1", "hpcuser", "hpcpass");
            SchedulerJob job = scheduler.CreateJob();
            // A job that has not been submitted is still Configuring.
            Assert.AreEqual(JobState.Configuring, job.State);
            foreach (string line in new[] { "echo a", "echo b" })
            {
                SchedulerTask task = job.CreateTask();
                task.CommandLine = line;
                StringCollection nodes = scheduler.CreateStringCollection();
                nodes.Add("NODE001");
                nodes.Add("NODE002");
                // On the server this list arrives as one comma-joined string, "NODE001,NODE002".
                task.RequiredNodes = nodes;
                job.AddTask(task);
            }
            job.SetEnvironmentVariable("MODE", "test");
            scheduler.SubmitJob(job, null, null);
            // The held job is inspected only after both SubmitJob and AddTasksToCloud have run.
            job.AddTasksToCloud();

            // Jobs is keyed by the Id the client received, so this is the server's own object.
            HpcWebService.Job held = service.Jobs[job.Id];
            Assert.AreEqual(new[] { "echo a", "echo b" }, held.Tasks.Select(t => t["CommandLine"]).ToArray());
            Assert.AreEqual("NODE001,NODE002", held.Tasks[0]["RequiredNodes"]);
            Assert.AreEqual("test", held.EnvVariables["MODE"]);
            // UserName comes from the credentials given to Connect.
            Assert.AreEqual("hpcuser", held.Props["UserName"]);
            // OpenJob fetches the state again, and after the submit it is Queued.
            Assert.AreEqual(JobState.Queued, scheduler.OpenJob(job.Id).State);

            // Five nodes come back in pages of two through the continuation header.
            SchedulerNode[] list = scheduler.GetNodeList(scheduler.CreateFilterCollection(), null).Cast<SchedulerNode>().ToArray();
            Assert.AreEqual(new[] { "NODE001", "NODE002", "NODE003", "NODE004", "NODE005" }, list.Select(n => n.Name).ToArray());
            // With pages of two, the five nodes arrive as 2, 2 and 1. The fifth node, from the
            // last page, still carries its core count.
            Assert.AreEqual(20, list[4].NumberOfCores);

            scheduler.CancelJob(job.Id, "stop");
            Assert.AreEqual(JobState.Canceled, scheduler.OpenJob(job.Id).State);
            // held was fetched before the cancel, so the service updates the same Job object in
            // place.
            Assert.AreEqual("stop", held.CancelMessage);
        }

        [Test]
        public void FaultsAndRefusedCredentials()
        {
            Scheduler scheduler = new Scheduler();
            scheduler.SetCredentials("c2", "hpcuser", "hpcpass");
            scheduler.Connect("c2", "hpcuser", "hpcpass");
            // An unknown job id surfaces as a WebException that carries the service's message.
            WebException fault = Assert.Throws<WebException>(() => scheduler.OpenJob(999));
            StringAssert.Contains("Job 999 does not exist", fault.Message);

            scheduler.SetCredentials("c3", "hpcuser", "wrong");
            // Connect gets no user or password, so the wrong password stored for c3 is the one
            // used, and the server refuses it.
            scheduler.Connect("c3", null, null);
            Assert.Throws<InvalidCredentialException>(() => scheduler.CreateJob());
        }

        [Test]
        public void StringPropsSplitAndJoin()
        {
            // Pieces are trimmed, and the empty piece after the trailing comma is dropped.
            Assert.AreEqual(new[] { "A", "B" }, HttpUtils.StringPropToStringCollection("A, B,").ToArray());
            Assert.AreEqual("", HttpUtils.StringCollectionToStringProp(new StringCollection()));
        }
    }
}
