using kabala.sdk.bean;
using kabala.ui;
using kabaladriver.dokan;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace kabaladriver.Tests
{
    public class DialogsTests
    {
        [Fact]
        public void DeleteJobOfLockedNodesGoesThroughProgressRetryAndClose()
        {
            // Locked nodes fail in the job itself, without a server call.
            List<Spacenode> nodes = new List<Spacenode>
            {
                new Spacenode("@home/a.txt", "h1", 1) { lockuser = "u1" },
                new Spacenode("@home/b.txt", "h2", 1) { lockuser = "u2" },
            };
            DeleteJobImpl job = new DeleteJobImpl(nodes);
            Exception error = null;
            Thread ui = new Thread(() =>
            {
                try
                {
                    KabalaSystemUI.ShowUI(job);
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();

            // The progress window closes itself; the conflict window is offered, retry runs the
            // job's handleError, the items fail again, and close ends ShowUI.
            Form first = TestUi.Click("ProcessConflictForm", "btn_retry");
            TestUi.Click("ProcessConflictForm", "btn_close", first);

            Assert.True(ui.Join(30000));
            Assert.Null(error);
            JobStat stat = job.stat();
            Assert.Equal(JobStatus.OVER, stat.status);
            Assert.Equal(new[] { "@home/a.txt", "@home/b.txt" }, stat.errorDatas.Select(e => e[0]).ToArray());
            Assert.Empty(stat.successDatas);
        }
    }
}
