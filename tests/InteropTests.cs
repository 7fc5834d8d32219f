/*
 * Checks that Module.ConnectToCluster connects HpcGlobals.Scheduler with credentials stored
 * beforehand, using the HpcTests service. Also checks that marshal_context.Dispose works through
 * its clean-up list.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Hpc.Scheduler.Properties;
using msclr.interop;
using NUnit.Framework;

namespace Tests
{
    [TestFixture]
    public class InteropTests
    {
        [Test]
        public void ConnectToClusterUsesStoredCredentials()
        {
            // Fixture order is not fixed, so this test starts the shared service itself.
            HpcTests.StartService();
            HpcGlobals.Scheduler.SetCredentials("head", "hpcuser", "hpcpass");
            Module.ConnectToCluster("head");
            Assert.AreEqual(JobState.Configuring, HpcGlobals.Scheduler.CreateJob().State);
        }

        [Test]
        public unsafe void MarshalContextFreesItsStrings()
        {
            char* text;
            // The constructor writes into text a pointer to a native copy of the string.
            HGlobalUnicodeString native = new HGlobalUnicodeString(&text, "cluster");
            Assert.AreEqual("cluster", new string(text));
            marshal_context context = new marshal_context();
            Disposable other = new Disposable();
            context._clean_up_list.AddLast(native);
            // A plain object sits between two disposables, so Dispose has to get past an item that
            // is not IDisposable and still reach other.
            context._clean_up_list.AddLast(new object());
            context._clean_up_list.AddLast(other);
            context.Dispose();
            Assert.IsTrue(other.Disposed);
        }

        class Disposable : IDisposable
        {
            public bool Disposed;

            public void Dispose()
            {
                Disposed = true;
            }
        }
    }
}
