/*
 * Tests of checkSrvMaintenanceAndProcess, which decides from the heartbeats in
 * StatsGenerator_SrvDetails whether this service takes over from a silent peer. Each test writes
 * service rows and calls the check on a fresh Functions. It then compares the check's result, the
 * statuses by name and the Modules_Notifications rows.
 */
using System.Linq;
using Xunit;
using static lorbeLor.Tests.StandIns;

namespace lorbeLor.Tests
{
    [Collection("stand-ins")]
    public class SwitchTests : ServiceTest
    {
        public SwitchTests(StandIns standIns) : base(standIns) { }

        [Fact]
        public void Priority1TakesOverASilentPeerAndNotifies()
        {
            Config(autoSwitch: true);
            Service(ThisService, "OFF", 0, 1);
            // The peer has been silent 30 minutes, beyond the 10 that Config sets as
            // srv_minutesToNotifyMaintenance.
            Service("StatsGenerator2", "ON", 30, 2);

            Assert.True(new Functions().checkSrvMaintenanceAndProcess());

            Assert.Equal(new[] { "StatsGenerator1 ON", "StatsGenerator2 OFF" }, Statuses());
            var notice = Assert.Single(Rows(Data, "select module_name, subject, body from Modules_Notifications"));
            Assert.Equal("Ambassador", notice[0]);
            Assert.Equal("Service StatsGenerator1 Maintenance", notice[1]);
            // 30 minutes of silence is written out as 0 days, 0 hours and 30 minutes.
            Assert.Contains("Service StatsGenerator2 not running since 0 Days 0 Hours 30 minutes", (string)notice[2]);
        }

        [Fact]
        public void WithoutAutoSwitchASilentServiceOnlyRaisesANotice()
        {
            Config(autoSwitch: false);
            Service(ThisService, "OFF", 0, 1);
            Service("StatsGenerator2", "ON", 30, 2);

            // Without autoSwitch the check returns false and changes no status, but still writes a
            // notice with its own subject.
            Assert.False(new Functions().checkSrvMaintenanceAndProcess());

            Assert.Equal(new[] { "StatsGenerator1 OFF", "StatsGenerator2 ON" }, Statuses());
            var notice = Assert.Single(Rows(Data, "select subject, body from Modules_Notifications"));
            Assert.Equal("Service Maintenance", notice[0]);
            Assert.Contains("Service StatsGenerator2 status is currently ON", (string)notice[1]);
        }

        [Fact]
        public void Priority2WaitsWhilePriority1IsFreshAndTakesOverWhenItIsSilentToo()
        {
            Config(autoSwitch: true);
            Service("StatsGenerator0", "OFF", 0, 1);
            Service(ThisService, "OFF", 0, 2);
            // This service has priority 2, while StatsGenerator0 has priority 1 and a fresh
            // heartbeat. So nothing changes and no notice is written.
            Service("StatsGenerator3", "ON", 30, 3);

            Assert.False(new Functions().checkSrvMaintenanceAndProcess());
            Assert.Equal(new[] { "StatsGenerator0 OFF", "StatsGenerator1 OFF", "StatsGenerator3 ON" }, Statuses());
            Assert.Empty(Rows(Data, "select id from Modules_Notifications"));

            // Making StatsGenerator0 stale too hands the switch to this service, while
            // StatsGenerator0 stays OFF.
            Exec(Data, "update StatsGenerator_SrvDetails set srv_dateProcessed = '20200101000000000' where srv_name = 'StatsGenerator0'");
            Assert.True(new Functions().checkSrvMaintenanceAndProcess());
            Assert.Equal(new[] { "StatsGenerator0 OFF", "StatsGenerator1 ON", "StatsGenerator3 OFF" }, Statuses());
            Assert.Single(Rows(Data, "select id from Modules_Notifications"));
        }

        [Fact]
        public void ASwitchTheDatabaseRefusesLeavesThisServiceOff()
        {
            Config(autoSwitch: true);
            Service(ThisService, "OFF", 0, 1);
            Service("StatsGenerator2", "ON", 30, 2);
            Exec(Data, "pragma query_only = 1");   // the stand-in's database now refuses every write
            try
            {
                Assert.False(new Functions().checkSrvMaintenanceAndProcess());
            }
            finally
            {
                Exec(Data, "pragma query_only = 0");
            }

            // The refused write leaves both statuses as they were, and the logged failure names
            // both services.
            Assert.Equal(new[] { "StatsGenerator1 OFF", "StatsGenerator2 ON" }, Statuses());
            Assert.Contains("ERROR: Couldnt update STATUS for StatsGenerator1 and Down Sevice : StatsGenerator2", LogLines());
        }
    }
}
