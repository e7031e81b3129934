/*
 * Drives the application through text commands with App.Run and checks the effects by counting or
 * waiting for lines in App.Log, or by reading zone and variable state directly. The tests cover
 * threshold triggers, zones that wait on a flow condition until a variable matches it, clearing
 * those conditions, reading logged history by index, and the master clock's tick rate measured
 * against a Stopwatch. Tests that call App.Reset first start with no show zones and no flow.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace Wintermute.Tests
{
    /// <summary>Triggers, flow conditions and logged values on variables, and the master clock, as the commands run them.</summary>
    public class VariableAndClockTests
    {
        /// <summary>
        /// Regex.Escape makes the text match literally, so a '.' in a name such as trig.once
        /// matches only a dot; the result is the number of non-overlapping occurrences in the whole
        /// log.
        /// </summary>
        private static int Count(string text) => Regex.Matches(App.Log, Regex.Escape(text)).Count;

        private static void SetAll(string variable, params int[] values)
        {
            // One set command per value, in order, so 10, 0, 10 makes the variable cross the
            // threshold upward, then downward, then upward again.
            foreach (int v in values) App.Run("set: " + variable + "|" + v);
        }

        [Fact]
        public void TriggersFireOnTheirCrossings()
        {
            App.Run("new_zone: trig|Test");
            foreach (string v in new[] { "once", "auto", "fall", "hyst" })
            {
                App.Run("new_variable: trig." + v);
                App.Run("set: trig." + v + "|0");
            }
            // With no rearm argument the trigger is expected to fire on the first rise only, so
            // the second rise of trig.once stays silent.
            App.Run("trigger_add: trig.once|5|rise::message: once-rose");
            // The reset option rearms the trigger once the value drops back, so the sequence 10,
            // 0, 10 gives two messages.
            App.Run("trigger_add: trig.auto|5|rise|reset::message: auto-rose");
            App.Run("trigger_add: trig.fall|5|fall|reset::message: fall-fell");
            App.Run("trigger_add: trig.hyst|5|rise|2::message: hyst-rose");

            SetAll("trig.once", 10, 0, 10);
            SetAll("trig.auto", 10, 0, 10);
            SetAll("trig.fall", 10, 0);
            // Disarmed at the first rise, the trigger stays so until the value falls below 2.
            SetAll("trig.hyst", 6, 4, 6, 1, 6);

            // Waits only for the counts that should reach two; the sleep that follows gives any
            // extra, unwanted firings time to reach the log before the exact counts are checked.
            Assert.True(App.WaitFor(() => Count("User Message : auto-rose") == 2 && Count("User Message : hyst-rose") == 2));
            Thread.Sleep(300);
            Assert.Equal(1, Count("User Message : once-rose"));
            Assert.Equal(2, Count("User Message : auto-rose"));
            Assert.Equal(1, Count("User Message : fall-fell"));
            Assert.Equal(2, Count("User Message : hyst-rose"));
        }

        [Fact]
        public void WaitingZoneAdvancesWhenItsConditionIsMet()
        {
            // Starting from an empty show lets the zone names and the flow setup below be created
            // fresh.
            App.Reset();
            App.Run("new_showzone: gate|1|1");
            App.Run("new_showzone: exit|2|1");
            App.Run("new_variable: gate.door");
            App.Run("set: gate.door|open");
            App.Run("flow_init: 10:00|5|Red,Blue");
            App.Run("zone_flowcondition: exit|gate.door=closed");
            // The door is open, so gate.door=closed is not met and the wait option leaves the zone
            // waiting instead of running its message.
            App.Run("flow_trysingle: exit|wait::message: exit advanced");
            Zone exit = Zone.ShowZones["exit"];
            Assert.True(exit.WaitingToAdvance);

            // Setting the variable to the matching value releases the waiting zone, which then
            // runs its message and clears the flag.
            App.Run("set: gate.door|closed");

            Assert.True(App.Logged("User Message : exit advanced"));
            Assert.False(exit.WaitingToAdvance);
        }

        [Fact]
        public void ResetConditionsNoLongerAdvanceTheZone()
        {
            App.Reset();
            App.Run("new_showzone: hold|1|1");
            App.Run("new_variable: hold.door");
            App.Run("set: hold.door|open");
            App.Run("flow_init: 10:00|5|Red,Blue");
            App.Run("zone_flowcondition: hold|hold.door=closed");
            App.Run("flow_trysingle: hold|wait::message: hold advanced");
            // Once the conditions are cleared the variable no longer points at the zone
            // (ConditionOf is empty), so the later change to closed leaves the zone waiting.
            App.Run("zone_resetconditions: hold");

            App.Run("set: hold.door|closed");

            Assert.Empty(App.Variable("hold.door").ConditionOf);
            Assert.True(Zone.ShowZones["hold"].WaitingToAdvance);
        }

        [Fact]
        public void LoggedValuesAreReadBackByIndex()
        {
            App.Run("new_zone: hall|Rooms");
            App.Run("new_variable: hall.temp");
            // The log option keeps each value in history; index 0 is the latest value, so after 21
            // and then 22, [1] reads 21 and [0] reads 22.
            App.Run("set: hall.temp|21|log");
            App.Run("set: hall.temp|22|log");

            // The parenthesised condition gates the message, which runs only when the indexed
            // value matches.
            App.Run("(hall.temp[1]=21) message: one back was 21");
            App.Run("(hall.temp[0]=22) message: latest was 22");
            App.Run("history: hall.temp");

            Assert.True(App.Logged("User Message : one back was 21"));
            Assert.True(App.Logged("User Message : latest was 22"));
            // history prints each logged entry as "set to: value at:" followed by a time, so
            // finding 21 shows that the earlier value is still kept.
            Assert.True(App.Logged("hall.temp set to: 21 at:"));
        }

        [Fact]
        public void MasterClockCountsAHundredTicksASecond()
        {
            // The value is discarded; the property is read so that the window exists before the
            // counter is first sampled.
            _ = App.Window;
            long start = WMTimer.MasterClockCounter;
            Stopwatch watch = Stopwatch.StartNew();
            Thread.Sleep(2000);
            // Ticks gained divided by real elapsed seconds: about 200 ticks over 2 s gives 100,
            // and the range 90 to 110 allows for timer jitter.
            double perSecond = (WMTimer.MasterClockCounter - start) / watch.Elapsed.TotalSeconds;
            Assert.InRange(perSecond, 90, 110);
        }
    }
}
