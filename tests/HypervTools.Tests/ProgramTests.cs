/*
 * Tests run the program in its own process through its entry point, each against a fresh XML host
 * file named by an environment variable, and check its exit code, its console text and the file
 * afterwards. The constructor writes the file and sets the variable, Run calls the program and
 * captures what it prints, State and SnapshotNames read the file back from disk, and Dispose
 * deletes the file and every file named after it.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

// The tests share the console and the HYPERV_STUB_STATE variable: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HypervTools.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so the constructor and Dispose run around every
    /// single test.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        string statePath;
        /// <summary>
        /// Holds the printed text of the most recent Run only; each call overwrites it.
        /// </summary>
        string output;

        // A host of the stand-in in stubs/System.Management with VM1 running and VM2 off, in a file of this test's own.
        public ProgramTests() {
            // A new Guid per test keeps a test's host file apart from files left by any other
            // test.
            statePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            File.WriteAllText(statePath,
                "<host><vm Name='6F3A1C52-8B4E-4D7A-9E21-3C5B7D9A0F14' ElementName='VM1' EnabledState='2' />" +
                "<vm Name='A2D94E07-1F6B-4C83-B5E9-7D0C2A8F6B31' ElementName='VM2' EnabledState='3' /></host>");
            // The variable is process-wide, so the program reads this path when Run invokes it.
            Environment.SetEnvironmentVariable("HYPERV_STUB_STATE", statePath);
        }

        // Deletes the state file and the files made beside it.
        public void Dispose() {
            // The pattern also matches files a test makes by appending a suffix to statePath, such
            // as ".child.vhdx" or ".png".
            foreach (string file in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(statePath) + "*"))
                File.Delete(file);
        }

        // Runs the program through its own entry point; keeps its console output in output.
        int Run(params string[] args) {
            TextWriter oldOut = Console.Out, oldError = Console.Error;
            StringWriter captured = new StringWriter();
            Console.SetOut(captured);
            // Errors go to the same writer, so the Contains checks on failure messages see them.
            Console.SetError(captured);
            try {
                // Main must return int for this cast; an exception from it arrives wrapped in a
                // TargetInvocationException.
                return (int)System.Reflection.Assembly.Load("HypervTools").EntryPoint.Invoke(null, new object[] { args });
            } finally {
                Console.SetOut(oldOut);
                Console.SetError(oldError);
                // Set in finally, so output is filled even when the entry point throws.
                output = captured.ToString();
            }
        }

        XElement State() {
            // Reloads from disk on each call, so it reflects what the last Run wrote.
            return XElement.Load(statePath);
        }

        string[] SnapshotNames(string vmName) {
            // Single throws unless exactly one VM has that name; snapshots come back in document
            // order, so Last is the newest.
            return State().Elements("vm").Single(vm => (string)vm.Attribute("ElementName") == vmName)
                .Elements("snapshot").Select(s => (string)s.Attribute("ElementName")).ToArray();
        }

        [Fact]
        public void PrintHelpShowsUsage() {
            // The help command exits with 1, not 0.
            Assert.Equal(1, Run("print-help"));
            Assert.Contains("Usage: [option] vmName", output);
            Assert.Contains("Create-recoverycheckpoint", output);
        }

        [Fact]
        public void SnapshotVmThenRemoveVmSnapshot() {
            Assert.Equal(0, Run("snapshot-vm", "host", "VM1"));
            // With no name given, the snapshot name begins with the VM name followed by " - (".
            Assert.StartsWith("VM1 - (", Assert.Single(SnapshotNames("VM1")));

            Assert.Equal(0, Run("remove-vmsnapshot", "host", "VM1"));
            Assert.Empty(SnapshotNames("VM1"));
        }

        [Fact]
        public void SnapshotVmV2NamesTheNewestSnapshot() {
            Assert.Equal(0, Run("snapshot-vm", "host", "VM1"));
            Assert.Equal(0, Run("snapshot-vm-v2", "localhost", "VM1", "before update"));
            Assert.Equal("before update", SnapshotNames("VM1").Last());
            Assert.Equal(2, SnapshotNames("VM1").Length);
        }

        [Fact]
        public void RemoveVmSnapshotV2RemovesTheNewestOnlyWhenItMatches() {
            Run("snapshot-vm-v2", "localhost", "VM1", "first");
            Run("snapshot-vm-v2", "localhost", "VM1", "Nightly 42");

            // "first" is not the newest snapshot, so the command fails and both snapshots stay.
            Assert.Equal(1, Run("remove-vmsnapshot-v2", "localhost", "VM1", "first"));
            Assert.Equal(new[] { "first", "Nightly 42" }, SnapshotNames("VM1"));

            // The pattern matches "Nightly 42" only if '?' stands for one character, '*' for any
            // run of them, and case is ignored.
            Assert.Equal(0, Run("remove-vmsnapshot-v2", "localhost", "VM1", "night?y*"));
            Assert.Equal(new[] { "first" }, SnapshotNames("VM1"));

            Assert.Equal(0, Run("destory-backupsnapshot", "localhost", "VM1", ""));
            Assert.Empty(SnapshotNames("VM1"));
        }

        [Fact]
        public void StateChangesAreSeenByGetVmStateAndARepeatedOneFails() {
            Assert.Equal(0, Run("stop-vm", "host", "VM1"));
            // get-vmstate returns the VM's EnabledState as its exit code.
            Assert.Equal(3, Run("get-vmstate", "host", "VM1"));
            Assert.Equal(0, Run("start-vm", "host", "VM1"));
            Assert.Equal(2, Run("get-vmstate-v2", "localhost", "VM1"));
            Assert.Equal(0, Run("suspend-vm", "host", "VM1"));
            Assert.Equal(32769, Run("get-vmstate", "host", "VM1"));

            Assert.Equal(0, Run("start-vm-v2", "localhost", "VM2"));
            Assert.Equal(2, Run("get-vmstate-v2", "localhost", "VM2"));
            Assert.Equal(0, Run("suspend-vm-v2", "localhost", "VM2"));
            Assert.Equal(6, Run("get-vmstate-v2", "localhost", "VM2"));
            // stop-vm-v2 also finds a VM by its Name attribute, not only by ElementName.
            Assert.Equal(0, Run("stop-vm-v2", "localhost", "A2D94E07-1F6B-4C83-B5E9-7D0C2A8F6B31"));
            Assert.Equal(3, Run("get-vmstate", "host", "VM2"));

            // VM2 is already off, so stopping it again makes the job fail.
            Assert.Equal(1, Run("stop-vm", "host", "VM2"));
            Assert.Contains("Job failed with error 32775", output);
            Assert.Contains("Failed to change virtual system state", output);
        }

        [Fact]
        public void RemoveVmAndRemoveVmV2DeleteTheVm() {
            // remove-vm and remove-vm-v2 take only the VM name, with no host argument.
            Assert.Equal(0, Run("remove-vm", "VM1"));
            Assert.Equal(0, Run("remove-vm-v2", "VM2"));
            Assert.Empty(State().Elements("vm"));
        }

        [Fact]
        public void ReconnectVhdRecordsTheParent() {
            string child = statePath + ".child.vhdx", parent = statePath + ".parent.vhdx", other = statePath + ".other.vhdx";
            File.WriteAllText(child, "");
            File.WriteAllText(parent, "");
            File.WriteAllText(other, "");

            Assert.Equal(0, Run("reconnect-vhd", "host", child, other));
            Assert.Equal(other, (string)Assert.Single(State().Elements("vhd")).Attribute("Parent"));
            // Reconnecting the same child again updates its one vhd element rather than adding a
            // second.
            Assert.Equal(0, Run("reconnect-vhd-v2", "localhost", child, parent));
            XElement vhd = Assert.Single(State().Elements("vhd"));
            Assert.Equal(child, (string)vhd.Attribute("Path"));
            Assert.Equal(parent, (string)vhd.Attribute("Parent"));

            File.Delete(child);
            // Once the child file is deleted, reconnecting it fails with exit code 1.
            Assert.Equal(1, Run("reconnect-vhd", "host", child, parent));
            Assert.Contains("Unable to reconnect " + child, output);
        }

        [Fact]
        public void RecoveryCheckpointBecomesAReferencePointThenIsDestroyed() {
            Assert.Equal(0, Run("create-recoverycheckpoint", "localhost", "VM1", "backup 1"));
            Assert.Equal(new[] { "backup 1" }, SnapshotNames("VM1"));

            Assert.Equal(0, Run("convert-checkpointtoreferencepoint", "localhost", "VM1"));
            // Converting moves the checkpoint out of the VM's snapshot list into a referencepoint
            // element elsewhere in the file.
            Assert.Empty(SnapshotNames("VM1"));
            Assert.Equal("backup 1", (string)State().Descendants("referencepoint").Single().Attribute("ElementName"));

            Assert.Equal(0, Run("destory-referencepoints", "localhost", "VM1"));
            Assert.Empty(State().Descendants("referencepoint"));
        }

        [Fact]
        public void ConvertFailsWithoutARecoveryCheckpoint() {
            Assert.Equal(1, Run("convert-checkpointtoreferencepoint", "localhost", "VM1"));
            Assert.Contains("does not contain checkpoint", output);

            Run("snapshot-vm-v2", "localhost", "VM1", "full");
            // A snapshot made by snapshot-vm-v2 is not accepted for conversion, and it is left as
            // it was.
            Assert.Equal(1, Run("convert-checkpointtoreferencepoint", "localhost", "VM1"));
            Assert.Contains("failed with error = 32773", output);
            Assert.Equal(new[] { "full" }, SnapshotNames("VM1"));
        }

        [Fact]
        public void GetThumbnailWritesTheRunningVmScreen() {
            string file = statePath + ".png";
            Assert.Equal(0, Run("get-thumbnail", "VM1", file));

            // the stand-in's screen of a running VM: RGB565 0x2418, that is red 4, green 32, blue 24
            using (System.Drawing.Bitmap picture = new System.Drawing.Bitmap(file)) {
                // The image is 320 by 240; the checks sample both corners and the centre.
                Assert.Equal(320, picture.Width);
                Assert.Equal(240, picture.Height);
                foreach (System.Drawing.Point point in new[] { new System.Drawing.Point(0, 0), new System.Drawing.Point(319, 239), new System.Drawing.Point(160, 120) }) {
                    System.Drawing.Color colour = picture.GetPixel(point.X, point.Y);
                    // 5-bit red 4 scales to 4 × 255 / 31 ≈ 32.9, and green 32 × 255 / 63 ≈ 129.5,
                    // so each range allows for either rounding.
                    Assert.InRange(colour.R, 32, 33);
                    Assert.InRange(colour.G, 129, 130);
                    Assert.InRange(colour.B, 197, 198);
                }
            }
        }

        [Fact]
        public void UnknownVmIsNotFound() {
            // An unknown name gives exit code 1 with the VM name quoted in the message.
            Assert.Equal(1, Run("start-vm-v2", "localhost", "VM3"));
            Assert.Contains("The virtual machine \"VM3\" could not be found.", output);
        }
    }
}
