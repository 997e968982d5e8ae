/*
 * Checks that the V7 controller refuses oversized or mismatched SetData input before the simulated
 * device memory changes, and that absent, truncated, altered or wrongly addressed replies end as
 * communication errors counted in DeviceStatus. The second test plugs the controller into a line
 * that replays one fixed reply for each frame written.
 */
using PelmeRia.Controllers;
using PelmeRia.Controllers.V7;
using PelmeRia.Definitions;
using Xunit;

namespace PelmeRiaControllers.Tests.V7
{
    public class V7ErrorTests
    {
        /// <summary>Options with one user who has <paramref name="intervals"/> intervals on reader 1.</summary>
        private static ControllerSetDataOptions Intervals(int intervals)
        {
            var options = new ControllerSetDataOptions();
            options.Users.Add(V7Rig.User("1", "A", null, intervals));
            for (int i = 1; i <= intervals; i++)
                options.Intervals[Tuple.Create(i, 1, 0, 0, 0)] = new PelmeRiaTimeInterval { Id = i, From = DateTime.Today, To = DateTime.Today };
            return options;
        }

        [Fact]
        public void SetDataLimitsAndTypeMismatchAreRefusedBeforeTheDeviceIsWritten()
        {
            var tooManyStructures = Intervals(250);
            // The eight identical automatic functions on reader 2, added to the user's own
            // structure, are expected to make up the nine structures the message names.
            for (int i = 0; i < 8; i++) tooManyStructures.AutomaticFunctions.Add(new PelmeRiaAutomaticFunction { Reader = 2, Function = 3 });
            // Intervals(256) passes the count check, but all 256 sit on reader 1 under one
            // function, so they form a single structure and fail the per-structure check instead.
            var cases = new (ControllerSetDataOptions Options, string Message)[]
            {
                (new ControllerSetDataOptions { Users = Enumerable.Range(0, 32769).Select(_ => new PelmeRiaUser()).ToList() }, "Too many users"),
                (Intervals(257), "Too many time intervals (257 > 256)"),
                (Intervals(256), "Too many time intervals in a single structure"),
                (tooManyStructures, "Too many structures (9 > 8)"),
            };
            foreach (var (options, message) in cases)
            {
                var rig = new V7Rig();
                // The snapshot is a clone, so a write during SetData would show up as a difference
                // rather than change both sides of the comparison.
                byte[] before = (byte[])rig.Device.Memory.Clone();
                var error = Assert.Throws<FentevoExceptionBadData>(() => rig.Controller.SetData(options));
                Assert.StartsWith(message, error.Message);
                Assert.Equal(before, rig.Device.Memory);
            }

            // The rig is built with two different model names, and SetData is expected to throw a
            // plain Exception, not FentevoExceptionBadData.
            var mismatch = new V7Rig("2TRM", configuredModel: "REG7");
            byte[] memory = (byte[])mismatch.Device.Memory.Clone();
            Assert.Contains("does not match", Assert.Throws<Exception>(() => mismatch.Controller.SetData(V7Rig.Options())).Message);
            Assert.Equal(memory, mismatch.Device.Memory);
        }

        /// <summary>A line that answers every frame with the same bytes.</summary>
        private class CannedLine : IFentevoCommunicationStream
        {
            private readonly byte[] _Reply;
            private int _Position;

            public CannedLine(byte[] reply) => _Reply = reply;
            public void Clear() { }
            public void Close() { }
            /// <summary>
            /// Writing a frame rewinds the reply, so each request gets the whole canned reply
            /// again.
            /// </summary>
            public void Write(byte[] data) => _Position = 0;

            public int Read(byte[] buffer, int offset, int count, int timeoutMs)
            {
                // Hands out what is left of the reply; once it is used up, Read returns 0, which
                // means no data arrived, so an empty reply behaves like a silent device.
                int n = Math.Min(count, _Reply.Length - _Position);
                Array.Copy(_Reply, _Position, buffer, offset, n);
                _Position += n;
                return n;
            }
        }

        [Fact]
        public void MissingShortOrWrongRepliesRaiseCommunicationErrorsAndCount()
        {
            byte[] good = FentevoV7Command.Frame(5, new byte[] { 1, 2 });
            byte[] badSum = (byte[])good.Clone();
            // Only the last byte changes, so the length stays the same; byte arithmetic wraps 255
            // to 0, so the value always differs.
            badSum[^1]++;
            // The cases are: no reply, the first three bytes of a good frame, the altered frame,
            // and a well-formed frame built with 6 instead of the configured Address 5.
            var replies = new[] { new byte[0], good[..3], badSum, FentevoV7Command.Frame(6, new byte[] { 1, 2 }) };
            foreach (byte[] reply in replies)
            {
                var controller = new FentevoV7Controller(1);
                // PacketRetryCount 0 allows a single attempt, so each failing case adds exactly
                // one error and no successes.
                controller.Add(new FentevoData { ["Address"] = "5", ["Model"] = "REG7", ["PacketRetryCount"] = "0" });
                controller.SetCommunicationStream(new CannedLine(reply));
                Assert.Throws<FentevoExceptionCommunication>(() => controller.GetSettings());
                Assert.Equal((0, 1), (controller.DeviceStatus.PacketNumOK, controller.DeviceStatus.PacketNumError));
            }

            // A working rig shows the counters the other way round: successes rise and errors stay
            // at zero.
            var rig = new V7Rig();
            rig.Controller.GetSettings();
            Assert.Equal(0, rig.Controller.DeviceStatus.PacketNumError);
            Assert.True(rig.Controller.DeviceStatus.PacketNumOK > 0);
        }
    }
}
