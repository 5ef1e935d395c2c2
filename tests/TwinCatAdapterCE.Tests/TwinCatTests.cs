/*
 * Runs the adapter against a simulated TwinCAT PLC whose state is held as editable text, and
 * checks results through the server-side output lines and the adapter's own properties. Each test
 * builds a Rig, uses EditPlc as a find-and-replace on that text to simulate PLC changes, and then
 * waits for the matching output line or tag count. The tests cover connection retries, router stop
 * and run, symbol flattening and filtering, tag reads and change notifications, and writes from
 * the server.
 */
using System;
using System.Collections.Concurrent;
using Awesome;
using Xunit;

namespace TwinCatAdapterCE.Tests
{
    /// <summary>
    /// The TwinCAT side: Adapter over the PLC stand-in, seen from the server stand-in.
    /// </summary>
    public class TwinCatTests
    {
        [Fact]
        public void ConnectsOnlyToTheConfiguredPortAndRetriesUntilItCan()
        {
            using (var rig = new Rig())
            {
                // Moving the PLC to port 851 leaves the adapter's port 801 with nothing behind it,
                // so only ClearSymbols can appear and the connection flag stays false.
                rig.EditPlc("Port=\"801\"", "Port=\"851\"");
                var adapter = rig.StartAdapter(Rig.PasswordHash);
                rig.Output.WaitFor("ClearSymbols");
                Assert.False(adapter.ConnectedToTwinCat);

                rig.EditPlc("Port=\"851\"", "Port=\"801\"");
                // Restoring port 801 must be picked up by the adapter's retry loop without a
                // restart; the longer wait leaves room for a retry before the full list of 22
                // flattened symbols arrives.
                rig.Output.WaitFor("Symbols (22)", 15);
                Assert.True(adapter.ConnectedToTwinCat);
            }
        }

        [Fact]
        public void RouterStopRemovesNotificationsAndRunAddsThemAgain()
        {
            using (var rig = new Rig())
            {
                var adapter = rig.Connect();
                rig.Server.Execute("tags MAIN.nLevel:Int16 MAIN.bPump:Bool");
                // Both tags must be registered before the router is stopped, otherwise the later
                // drop to zero would prove nothing.
                Rig.WaitUntil(() => adapter.RegisteredTagCount == 2);

                // Stopping ADS and the router together must remove every notification and the
                // connection. Running again must register the same two tags without the server
                // sending its tags command again.
                rig.EditPlc("AdsState=\"Run\" RouterState=\"Start\"", "AdsState=\"Stop\" RouterState=\"Stop\"");
                Rig.WaitUntil(() => adapter.RegisteredTagCount == 0);
                Assert.False(adapter.ConnectedToTwinCat);

                rig.EditPlc("AdsState=\"Stop\" RouterState=\"Stop\"", "AdsState=\"Run\" RouterState=\"Start\"");
                Rig.WaitUntil(() => adapter.RegisteredTagCount == 2);
                Assert.True(adapter.ConnectedToTwinCat);
            }
        }

        [Fact]
        public void SymbolsAreFlattenedAndSentAgainWhenTheyChange()
        {
            using (var rig = new Rig())
            {
                rig.StartAdapter(Rig.PasswordHash);
                var symbols = rig.Output.WaitFor("Symbols (");

                // Each scalar is listed with a type and its byte size, e.g. INT becomes Int16[2],
                // and a STRING reports 21 bytes.
                Assert.Contains("MAIN.bPump Bool[1], MAIN.nByte Byte[1], MAIN.nSint SByte[1], MAIN.nLevel Int16[2]", symbols);
                Assert.Contains("MAIN.fTemp Float[4], MAIN.fFlow Double[8], MAIN.sText String[21]", symbols);
                Assert.Contains("MAIN.tCycle Time32[4], MAIN.dtStart DateTimeSec32[4], MAIN.dDay Date[4]", symbols);
                // Struct members are flattened into dotted paths, and arrays into index ranges
                // such as aPoints[1..2].x.
                Assert.Contains("MAIN.stMotor.bOn Bool[1], MAIN.stMotor.fSpeed Double[8]", symbols);
                Assert.Contains("MAIN.aCounts[0..2] Int16[2], MAIN.aPoints[1..2].x Int16[2], MAIN.aPoints[1..2].y Int16[2]", symbols);
                Assert.DoesNotContain("aGrid", symbols);

                // Inserting a DINT symbol ahead of MAIN.nByte changes the symbol table, which must
                // produce a fresh Symbols line containing Int32[4].
                rig.EditPlc("<Symbol Name=\"MAIN.nByte\"", "<Symbol Name=\"MAIN.nAdded\" Type=\"DINT\" /><Symbol Name=\"MAIN.nByte\"");
                Assert.Contains("MAIN.nAdded Int32[4]", rig.Output.WaitFor("Symbols ("));
            }
        }

        [Fact]
        public void FilterKeepsMarkedSymbolsAndTheirMembersAndNoneGivesClearSymbols()
        {
            using (var rig = new Rig())
            {
                var adapter = rig.Connect();
                // With filtering on, only marked symbols and their struct members remain, 7 in
                // all; the newly added nAdded is not among them.
                adapter.FilterSymbols = true;
                rig.EditPlc("<Symbol Name=\"MAIN.nByte\"", "<Symbol Name=\"MAIN.nAdded\" Type=\"DINT\" /><Symbol Name=\"MAIN.nByte\"");

                Assert.EndsWith("Symbols (7): MAIN.bPump Bool[1], MAIN.nLevel Int16[2], MAIN.fTemp Float[4], MAIN.sText String[21], " +
                    "MAIN.stMotor.bOn Bool[1], MAIN.stMotor.fSpeed Double[8], MAIN.aCounts[0..2] Int16[2]", rig.Output.WaitFor("Symbols ("));

                // Removing every "~" leaves no symbol marked, so the adapter sends ClearSymbols
                // rather than an empty list.
                rig.EditPlc("~", "");
                rig.Output.WaitFor("ClearSymbols");
            }
        }

        [Fact]
        public void ConfiguredTagsAreReadOnceThenFollowThePlcAndMissingOnesAreLogged()
        {
            var log = new ConcurrentQueue<string>();
            EventHandler<LogEventArgs> listener = (sender, e) => log.Enqueue(e.ToString());
            // Log.OnLog is static, so the listener is removed in finally even when an assertion
            // fails.
            Log.OnLog += listener;
            try
            {
                using (var rig = new Rig())
                {
                    var adapter = rig.Connect();
                    rig.Server.Execute("tags MAIN.nLevel:Int16 MAIN.missing:Int32 MAIN.aPoints[2].y:Int16 MAIN.sText:String MAIN.nLint:Int64 MAIN.nUlint:Int64");

                    // The initial read sends every registered tag in one line, and the failed
                    // MAIN.missing is left out.
                    Assert.EndsWith("TagValues: MAIN.nLevel=42, MAIN.aPoints[2].y=40, MAIN.sText=Hello, MAIN.nLint=-9000000000, MAIN.nUlint=18000000000", rig.Output.WaitFor("TagValues:"));
                    Assert.Equal(5, adapter.RegisteredTagCount);
                    // Six tags were requested but MAIN.missing fails to register, so NumberOfTags
                    // is 6 while RegisteredTagCount is 5.
                    Assert.Equal(6, adapter.NumberOfTags);
                    Assert.Contains(log, line => line.Contains("ERROR Error regisering the following tag: MAIN.missing"));

                    rig.EditPlc("Value=\"42\"", "Value=\"43\"");
                    // After the initial read only changed tags are sent, so one edit yields a line
                    // with nLevel alone.
                    Assert.EndsWith("TagValues: MAIN.nLevel=43", rig.Output.WaitFor("TagValues:", 3));
                    rig.EditPlc("Value=\"-9000000000\"", "Value=\"9223372036854775807\"");
                    Assert.EndsWith("TagValues: MAIN.nLint=9223372036854775807", rig.Output.WaitFor("TagValues:", 3));
                    rig.EditPlc("Value=\"18000000000\"", "Value=\"9223372036854775808\"");
                    // An unsigned value one past the Int64 maximum is expected to come out as
                    // 9223372036854775807.
                    Assert.EndsWith("TagValues: MAIN.nUlint=9223372036854775807", rig.Output.WaitFor("TagValues:", 3));

                    // Renaming the symbol invalidates the sText registration, which drops the
                    // count to 4 and logs a warning.
                    rig.EditPlc("<Symbol Name=\"MAIN.sText\"", "<Symbol Name=\"MAIN.sRenamed\"");
                    Rig.WaitUntil(() => adapter.RegisteredTagCount == 4);
                    Assert.Contains(log, line => line.Contains("WARN  Registration for MAIN.sText got invalid"));
                }
            }
            finally
            {
                Log.OnLog -= listener;
            }
        }

        [Fact]
        public void AWriteFromTheServerChangesThePlcValue()
        {
            using (var rig = new Rig())
            {
                rig.Connect();
                rig.Server.Execute("tags MAIN.tCycle:Time32 MAIN.fTemp:Float MAIN.sText:String");
                rig.Output.WaitFor("TagValues:");

                // The written value must reach the PLC and come back through change notification
                // as the same number.
                rig.Server.Execute("write MAIN.tCycle 2500");
                Assert.EndsWith("TagValues: MAIN.tCycle=2500", rig.Output.WaitFor("TagValues:", 5));
                rig.Server.Execute("write MAIN.sText World");
                Assert.EndsWith("TagValues: MAIN.sText=World", rig.Output.WaitFor("TagValues:", 5));
            }
        }
    }
}
