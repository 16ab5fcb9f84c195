// Stand-in for the Hyper-V host behind WMI, not Microsoft's: its VMs, snapshots, reference
// points and VHD parents live in an XML file (HYPERV_STUB_STATE, else hyperv-host.xml in the
// working directory), read at each query or method call and written after each change.
// Jobs live in memory and have already finished when a method answers.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    static class HypervHost
    {
        static readonly string[] Services = { "Msvm_VirtualSystemManagementService", "Msvm_VirtualSystemSnapshotService", "Msvm_VirtualSystemReferencePointService", "Msvm_ImageManagementService" };
        static readonly Dictionary<string, ManagementObject> Jobs = new Dictionary<string, ManagementObject>();

        // RGB565 colour of a running VM's screen
        const UInt16 RunningScreenColour = 0x2418;

        const UInt32 JobStarted = 4096;
        const UInt32 InvalidParameter = 32773;
        const UInt16 InvalidState = 32775;

        static string StateFile {
            get { return Environment.GetEnvironmentVariable("HYPERV_STUB_STATE") ?? "hyperv-host.xml"; }
        }

        static XElement Load() {
            return File.Exists(StateFile) ? XElement.Load(StateFile) : new XElement("host");
        }

        /////////////////////////////////////////////
        // objects of the host
        /////////////////////////////////////////////
        static ManagementObject Make(string className, string key, string value, XElement element, params object[] properties) {
            ManagementObject obj = new ManagementObject(className, String.Format("{0}.{1}=\"{2}\"", className, key, value));
            obj.Element = element;
            obj[key] = value;
            for (int i = 0; i < properties.Length; i += 2)
                obj[(string)properties[i]] = properties[i + 1];
            return obj;
        }

        static ManagementObject Vm(XElement vm) {
            return Make("Msvm_ComputerSystem", "Name", (string)vm.Attribute("Name"), vm, "ElementName", (string)vm.Attribute("ElementName"), "EnabledState", (UInt16)(uint)vm.Attribute("EnabledState"));
        }

        // the setting data of a VM itself or of one of its snapshots
        static ManagementObject Setting(XElement setting) {
            string instanceID = setting.Name == "vm" ? "Microsoft:" + (string)setting.Attribute("Name") : (string)setting.Attribute("InstanceID");
            return Make("Msvm_VirtualSystemSettingData", "InstanceID", instanceID, setting, "ElementName", (string)setting.Attribute("ElementName"));
        }

        static ManagementObject ReferencePoint(XElement point) {
            return Make("Msvm_VirtualSystemReferencePoint", "InstanceID", (string)point.Attribute("InstanceID"), point, "ElementName", (string)point.Attribute("ElementName"));
        }

        static IEnumerable<ManagementObject> Objects(XElement host) {
            foreach (string service in Services)
                yield return Make(service, "Name", service, null);
            foreach (XElement vm in host.Elements("vm")) {
                yield return Vm(vm);
                yield return Setting(vm);
                foreach (XElement snapshot in vm.Elements("snapshot"))
                    yield return Setting(snapshot);
                foreach (XElement point in vm.Elements("referencepoint"))
                    yield return ReferencePoint(point);
            }
        }

        // the element behind an object path, when it is of that kind (vm, snapshot, referencepoint)
        static XElement Find(XElement host, object path, string kind) {
            foreach (ManagementObject obj in Objects(host)) {
                if (obj.Path.Path == (string)path && obj.Element != null && obj.Element.Name == kind)
                    return obj.Element;
            }
            return null;
        }

        internal static ManagementObject Find(string path) {
            ManagementObject job;
            if (Jobs.TryGetValue(path, out job))
                return job;
            return Objects(Load()).FirstOrDefault(obj => obj.Path.Path == path);
        }

        /////////////////////////////////////////////
        // WQL: SELECT * FROM <class> [WHERE <property> = '<value>']
        /////////////////////////////////////////////
        internal static List<ManagementObject> Query(string wql) {
            // This stub understands only queries of this one form, and any other WQL matches
            // nothing and gives an empty list, whereas WMI evaluates full WQL.
            Match query = Regex.Match(wql, @"^SELECT \* FROM (\w+)(?: WHERE (\w+) = '(.*)')?$", RegexOptions.IgnoreCase);
            List<ManagementObject> found = new List<ManagementObject>();
            foreach (ManagementObject obj in Objects(Load())) {
                object value;
                if (!query.Success || !String.Equals(obj.ClassName, query.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!query.Groups[2].Success || (obj.Properties.TryGetValue(query.Groups[2].Value, out value) && String.Equals(Convert.ToString(value), query.Groups[3].Value, StringComparison.OrdinalIgnoreCase)))
                    found.Add(obj);
            }
            return found;
        }

        /////////////////////////////////////////////
        // associations of a VM
        /////////////////////////////////////////////
        internal static List<ManagementObject> Related(ManagementObject source, string relationshipClass) {
            List<ManagementObject> related = new List<ManagementObject>();
            XElement vm = Find(Load(), source.Path.Path, "vm");
            if (vm == null)
                return related;

            // Only these four relationship classes give results in this stub; any other class, or
            // a source that is not a VM, gives an empty list.
            switch (relationshipClass.ToLower()) {
                case "msvm_settingsdefinestate":
                    related.Add(Setting(vm));
                    break;
                case "msvm_previoussettingdata":
                    related.AddRange(vm.Elements("snapshot").Select(Setting));
                    break;
                case "msvm_mostcurrentsnapshotinbranch":
                    // This stub does not model snapshot branches. The last snapshot element, which
                    // is where creation appends new ones, counts as the most current.
                    related.AddRange(vm.Elements("snapshot").Reverse().Take(1).Select(Setting));
                    break;
                case "msvm_referencepointofvirtualsystem":
                    related.AddRange(vm.Elements("referencepoint").Select(ReferencePoint));
                    break;
            }
            return related;
        }

        /////////////////////////////////////////////
        // method answers
        /////////////////////////////////////////////
        static ManagementBaseObject Answer(ManagementBaseObject outParams, UInt32 returnValue) {
            outParams["ReturnValue"] = returnValue;
            return outParams;
        }

        // a job that has already finished: Completed (7), or Exception (10) with its error
        static ManagementBaseObject Job(ManagementBaseObject outParams, UInt16 errorCode, string errorDescription) {
            ManagementObject job = Make("Msvm_ConcreteJob", "InstanceID", Guid.NewGuid().ToString().ToUpper(), null,
                "JobState", (UInt16)(errorCode == 0 ? 7 : 10), "ErrorCode", errorCode, "ErrorDescription", errorDescription);
            Jobs[job.Path.Path] = job;
            outParams["Job"] = job.Path.Path;
            return Answer(outParams, JobStarted);
        }

        static string PropertyValue(XElement instance, string name) {
            return instance.Elements("PROPERTY").Where(p => (string)p.Attribute("NAME") == name).Select(p => (string)p.Element("VALUE")).FirstOrDefault();
        }

        internal static ManagementBaseObject Invoke(ManagementObject target, string method, ManagementBaseObject inParams) {
            XElement host = Load();
            ManagementBaseObject outParams = new ManagementBaseObject("__PARAMETERS");
            XElement vm, snapshot;

            switch (method) {
                case "RequestStateChange":
                    vm = Find(host, target.Path.Path, "vm");
                    if (vm == null)
                        return Answer(outParams, InvalidParameter);
                    UInt16 requested = Convert.ToUInt16(inParams["RequestedState"]);
                    if ((uint)vm.Attribute("EnabledState") == requested)
                        return Job(outParams, InvalidState, "The requested state change is not valid in the current state of the virtual machine.");
                    vm.SetAttributeValue("EnabledState", requested);
                    break;

                case "CreateVirtualSystemSnapshot":
                case "CreateSnapshot":
                    vm = Find(host, inParams[method == "CreateSnapshot" ? "AffectedSystem" : "SourceSystem"], "vm");
                    if (vm == null)
                        return Answer(outParams, InvalidParameter);
                    bool recovery = method == "CreateSnapshot" && Convert.ToUInt32(inParams["SnapshotType"]) == 32768;
                    vm.Add(new XElement("snapshot",
                        new XAttribute("InstanceID", "Microsoft:" + Guid.NewGuid().ToString().ToUpper()),
                        new XAttribute("ElementName", String.Format(CultureInfo.InvariantCulture, "{0} - ({1:M/d/yyyy - h:mm:ss tt})", vm.Attribute("ElementName").Value, DateTime.Now)),
                        new XAttribute("Type", recovery ? "recovery" : "full")));
                    break;

                case "RemoveVirtualSystemSnapshot":
                case "DestroySnapshot":
                    snapshot = Find(host, inParams[method == "DestroySnapshot" ? "AffectedSnapshot" : "SnapshotSettingData"], "snapshot");
                    if (snapshot == null)
                        return Answer(outParams, InvalidParameter);
                    snapshot.Remove();
                    break;

                case "ConvertToReferencePoint":
                    snapshot = Find(host, inParams["AffectedSnapshot"], "snapshot");
                    if (snapshot == null || (string)snapshot.Attribute("Type") != "recovery")
                        return Answer(outParams, InvalidParameter);
                    snapshot.Name = "referencepoint";
                    snapshot.Attribute("Type").Remove();
                    break;

                case "DestroyReferencePoint":
                    XElement point = Find(host, inParams["AffectedReferencePoint"], "referencepoint");
                    if (point == null)
                        return Answer(outParams, InvalidParameter);
                    point.Remove();
                    break;

                case "DestroyVirtualSystem":
                case "DestroySystem":
                    vm = Find(host, inParams[method == "DestroySystem" ? "AffectedSystem" : "ComputerSystem"], "vm");
                    if (vm == null)
                        return Answer(outParams, InvalidParameter);
                    vm.Remove();
                    break;

                case "ModifySystemSettings":
                    XElement instance = XElement.Parse((string)inParams["SystemSettings"]);
                    string path = String.Format("{0}.InstanceID=\"{1}\"", (string)instance.Attribute("CLASSNAME"), PropertyValue(instance, "InstanceID"));
                    XElement setting = Find(host, path, "snapshot") ?? Find(host, path, "vm");
                    if (setting == null)
                        return Answer(outParams, InvalidParameter);
                    // This stub takes only ElementName from the embedded instance and ignores
                    // every other property in it.
                    setting.SetAttributeValue("ElementName", PropertyValue(instance, "ElementName"));
                    break;

                case "GetSummaryInformation":
                    List<ManagementBaseObject> summary = new List<ManagementBaseObject>();
                    foreach (string settingPath in (string[])inParams["SettingData"]) {
                        vm = Find(host, settingPath, "vm");
                        if (vm == null)
                            return Answer(outParams, InvalidParameter);
                        ManagementBaseObject info = new ManagementBaseObject("Msvm_SummaryInformation");
                        // Only requested item 100 is answered, as EnabledState; any other
                        // requested item leaves its entry empty, while Hyper-V fills many more.
                        if (((uint[])inParams["RequestedInformation"]).Contains(100u))
                            info["EnabledState"] = (UInt16)(uint)vm.Attribute("EnabledState");
                        summary.Add(info);
                    }
                    outParams["SummaryInformation"] = summary.ToArray();
                    return Answer(outParams, 0);

                case "GetVirtualSystemThumbnailImage":
                    vm = Find(host, inParams["TargetSystem"], "vm");
                    if (vm == null)
                        return Answer(outParams, InvalidParameter);
                    // The thumbnail is a flat fill rather than the guest's screen. Each pixel is
                    // two bytes, low byte first, so 80 by 60 pixels gives 9600 bytes: all 0x18,
                    // 0x24 when EnabledState is 2 and all zero otherwise.
                    UInt16 colour = (uint)vm.Attribute("EnabledState") == 2 ? RunningScreenColour : (UInt16)0;
                    byte[] image = new byte[Convert.ToInt32(inParams["WidthPixels"]) * Convert.ToInt32(inParams["HeightPixels"]) * 2];
                    for (int i = 0; i < image.Length; i += 2) {
                        image[i] = (byte)colour;
                        image[i + 1] = (byte)(colour >> 8);
                    }
                    outParams["ImageData"] = image;
                    return Answer(outParams, 0);

                case "ReconnectParentVirtualHardDisk":
                case "SetParentVirtualHardDisk":
                    string childPath = (string)inParams["ChildPath"], parentPath = (string)inParams["ParentPath"];
                    if (!File.Exists(childPath) || !File.Exists(parentPath))
                        return Answer(outParams, InvalidParameter);
                    XElement vhd = host.Elements("vhd").FirstOrDefault(v => (string)v.Attribute("Path") == childPath);
                    if (vhd == null)
                        host.Add(vhd = new XElement("vhd", new XAttribute("Path", childPath)));
                    // This stub checks that both disk files exist but never reads or changes them.
                    // It only records the parent link in the state file, unlike Hyper-V, which
                    // rewrites the child disk's parent.
                    vhd.SetAttributeValue("Parent", parentPath);
                    host.Save(StateFile);
                    return Answer(outParams, 0);

                default:
                    throw new ArgumentException("Method not found: " + method);
            }

            host.Save(StateFile);
            return Job(outParams, 0, null);
        }
    }
}
