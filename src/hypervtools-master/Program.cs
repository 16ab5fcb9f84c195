/*
 * Drives Hyper-V through WMI from the command line: Main picks an operation from the first
 * argument and calls one static method, and that method's int result becomes the process exit
 * code. Each operation builds a ManagementScope, which is either the local v1 root\virtualization
 * namespace or the root\virtualization\v2 namespace, mostly on a named host. It then gets a
 * service object and the target VM through Utility, fills the WMI method's input parameters and
 * invokes the method. A ReturnValue of 4096 is handed to Utility.JobCompleted, 0 counts as
 * immediate success, and other values either throw or return 1. Static fields hold a debug flag
 * and the thumbnail size that the request and the decoding share, and any exception escaping a
 * dispatched operation is printed by Main and becomes exit code 1.
 */
using System;
using System.Management;
using System.Windows.Forms;


namespace HypervTools
{
    /// <summary>
    /// Every operation is a static method here, alongside Main. The only shared state is the three
    /// static fields below, so the methods are independent apart from the few helpers they call on
    /// each other: snapshot lookup, snapshot rename, reference-point conversion and wildcard
    /// matching.
    /// </summary>
    class Program
    {
        #region private data
        /// <summary>
        /// When true, the V2 snapshot and reference-point methods write bracketed trace lines to
        /// the console. Main sets it to true before parsing the arguments, and sets it again when
        /// the last argument is "debug".
        /// </summary>
        static bool bDebug = false;
        /// <summary>
        /// Thumbnail width in pixels. It is sent to GetVirtualSystemThumbnailImage as WidthPixels
        /// and is also used by SaveImageData to size the bitmap and walk the returned bytes, so the
        /// request and the decoding agree only because both read this same field.
        /// </summary>
        static int x = 320;
        /// <summary>
        /// Thumbnail height in pixels, shared in the same way as x. At 320 by 240 the decoder
        /// expects 76,800 pixels, which is 153,600 bytes of image data at two bytes per pixel.
        /// </summary>
        static int y = 240;
        #endregion

        #region private operations



        /////////////////////////////////////////////
        // save image to file
        /////////////////////////////////////////////
        static void SaveImageData(byte[] imageData, string sOutputFile) {
            // A 32-bit RGB bitmap stores each pixel as four bytes in the order blue, green, red,
            // unused, and that is the layout the loop below fills.
            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(x, y, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            System.Drawing.Rectangle rect = new System.Drawing.Rectangle(0, 0, x, y);
            // The lock covers the whole image for writing only. UnlockBits below writes the filled
            // buffer back into the bitmap, so it has to run before Save.
            System.Drawing.Imaging.BitmapData bitmapData = bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);

            // unpack RGB565 (little-endian) into blue, green, red, unused
            byte[] pixels = new byte[x * y * 4];
            // Each pass handles one pixel: it reads two bytes at index i*2 and writes four at
            // index i*4. imageData must therefore hold at least x*y*2 bytes, or the read throws
            // IndexOutOfRangeException.
            for (int i = 0; i < x * y; i++) {
                // The low byte comes first and the high byte is shifted up, giving a 16-bit value
                // from 0 to 65535. For the bytes 0x1F, 0x00 the pixel is 0x001F, which is full
                // blue with no green or red.
                int pixel = imageData[i * 2] | (imageData[i * 2 + 1] << 8);
                // Bits 0-4 hold blue. Multiplying by 255 before dividing by 31 stretches 0..31 to
                // 0..255 without losing precision: 31 becomes 255, and 16 becomes 131 (16*255 =
                // 4080, 4080/31 = 131).
                pixels[i * 4] = (byte)((pixel & 0x1F) * 255 / 31);
                // Bits 5-10 hold green, which is six bits wide, so the mask is 0x3F and the scale
                // uses 63. A green field of 32 becomes 32*255/63 = 129.
                pixels[i * 4 + 1] = (byte)(((pixel >> 5) & 0x3F) * 255 / 63);
                // Bits 11-15 hold red. Because the pixel never exceeds 16 bits, the shift alone
                // leaves 0..31 and no mask is needed. The fourth byte of each pixel keeps the
                // array's default of zero.
                pixels[i * 4 + 2] = (byte)((pixel >> 11) * 255 / 31);
            }
            // The single block copy relies on every row of the locked buffer being exactly x*4
            // bytes long, as it is at four bytes per pixel, so the rows lie back to back in the
            // same order as in the pixels array.
            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bitmapData.Scan0, x * y * 4);
            bitmap.UnlockBits(bitmapData);
            // Writes the finished bitmap to the caller's path; the caller prints its success
            // message only after this returns.
            bitmap.Save(sOutputFile);
        }


        /////////////////////////////////////////////
        // invoke Get-thumbnail
        /////////////////////////////////////////////
        static int GetVirtualSystemThumbnailImage(string vmID, string sOutputFile) {

            // Starts at 1 and becomes 0 only after the thumbnail is saved, so every other path
            // that does not throw returns 1 to Main as the exit code.
            int retval = 1; //error 

            // Root\Virtualization Namespace
            ManagementScope scope = new ManagementScope(@"root\virtualization", null);

            // Looked up in the local v1 namespace; this management service provides
            // GetVirtualSystemThumbnailImage.
            ManagementObject virtualSystemService = Utility.GetServiceObject(scope, "Msvm_VirtualSystemManagementService");
            // Two Utility lookups are tried in turn with the same string, and the second, ID-based
            // one runs only when the first returns null. One argument can therefore name the VM
            // either way.
            ManagementObject vm = Utility.GetTargetComputer(vmID, scope);
            if (vm == null)
                vm = Utility.GetTargetComputerByID(vmID, scope);

            // When both lookups fail, the service obtained above is disposed before throwing, and
            // Main prints the message and exits with 1.
            if (vm == null) {
                virtualSystemService.Dispose();
                throw new ArgumentException(String.Format("The virtual machine \"{0}\" could not be found.", vmID));
            }

            // Retrieve system setting data object of the VM. This object is required to get the thumbnail.
            ManagementObjectCollection vmSettings = vm.GetRelated("Msvm_VirtualSystemsettingData", "Msvm_SettingsDefineState", null, null, "SettingData", "ManagedElement", false, null);
            // Stays null if the association yields nothing. In that case reading its Path below
            // throws, and Main reports the exception.
            ManagementObject vmSetting = null;

            // Only the first related setting object is kept; the loop exits as soon as it has
            // taken one.
            foreach (ManagementObject setting in vmSettings) {
                vmSetting = setting;
                break;
            }


            // Obtain InParameters
            ManagementBaseObject inParams = virtualSystemService.GetMethodParameters("GetVirtualSystemThumbnailImage");

            // Height and width come from the same fields SaveImageData uses, so the returned byte
            // array matches the size it decodes.
            inParams["HeightPixels"] = y;
            inParams["WidthPixels"]  = x;
            // The thumbnail call targets the VM's setting-data path, not the path of the VM object
            // itself.
            inParams["TargetSystem"] = vmSetting.Path.Path;

            // Execute the method
            ManagementBaseObject outParams = virtualSystemService.InvokeMethod("GetVirtualSystemThumbnailImage", inParams, null);

            // Check results
            if((UInt32)outParams["ReturnValue"] == 4096) {
                // Job created. Wait for job to complete.
                if(Utility.JobCompleted(outParams, scope)) {
                    // The image bytes are read from the output parameters only once the job has
                    // completed. SaveImageData treats them as RGB565 pixels, x by y.
                    SaveImageData((byte[])outParams["ImageData"], sOutputFile);
                    Console.WriteLine("VM '{0}' thumbnail were retrieved successfully.", vm["ElementName"]);
                    retval = 0;
                } else {
                    Console.WriteLine("Failed to retrieve VM thumbnail");
                }

            } else if((UInt32)outParams["ReturnValue"] == 0) {
                // This is the same save as in the job branch, taken when the call finished at once
                // with ReturnValue 0.
                SaveImageData((byte[])outParams["ImageData"], sOutputFile);
                Console.WriteLine("VM '{0}' thumbnail were retrieved successfully.", vm["ElementName"]);
                retval = 0;
            } else {
                // Unlike most operations in this class, an error code here is only printed. The
                // method then falls through to the cleanup and returns 1 instead of throwing.
                Console.WriteLine("Failed to retrieve VM thumbnail with error {0}", outParams["ReturnValue"]);
            }

            // Free resources
            inParams.Dispose();
            // This cleanup runs on every path that reaches the end of the method, whether it
            // succeeded or not.
            outParams.Dispose();
            vmSetting.Dispose();
            vm.Dispose();
            virtualSystemService.Dispose();

            // Returns 0 after a saved thumbnail, or 1 after an error code or an incomplete job.
            return retval;
        }


        /////////////////////////////////////////////
        // invoke Snapshot-vm
        /////////////////////////////////////////////
        static int CreateVirtualSystemSnapshot(string vmID) {
            // Stays 1 until the snapshot call reports success. Every failure after this point
            // throws instead of returning it.
            int retval = 1;

            // Root\Virtualization Namespace
            ManagementScope scope = new ManagementScope(@"root\virtualization", null);

            // A missing management service is caught at this point and turned into an exception
            // before any VM lookup happens.
            ManagementObject virtualSystemService = Utility.GetServiceObject(scope, "Msvm_VirtualSystemManagementService");
            if (virtualSystemService == null) {
                throw new Exception("Create snapshot fail");
            }


            // The usual two-step lookup: the ID-based variant runs only when the first lookup
            // returns null.
            ManagementObject vm = Utility.GetTargetComputer(vmID, scope);
            if (vm == null)
                vm = Utility.GetTargetComputerByID(vmID, scope);

            if (vm == null) {
                virtualSystemService.Dispose();
                throw new ArgumentException(String.Format("The virtual machine \"{0}\" could not be found.", vmID));
            }

            // Obtain InParameters
            ManagementBaseObject inParams = virtualSystemService.GetMethodParameters("CreateVirtualSystemSnapshot");
            // The v1 snapshot call takes the VM's own object path as its source system.
            inParams["SourceSystem"] = vm.Path.Path;

            // Execute the method
            ManagementBaseObject outParams = virtualSystemService.InvokeMethod("CreateVirtualSystemSnapshot", inParams, null);


            // Check results
            if((UInt32)outParams["ReturnValue"] == 4096) {
                // Job created. Wait for job to complete.
                if(Utility.JobCompleted(outParams, scope)) {
                    // Reached only when JobCompleted returns true for the job announced by
                    // ReturnValue 4096.
                    Console.WriteLine("Snapshot was created successfully.");
                    retval = 0;
                } else {
                    // Free resources
                    inParams.Dispose();
                    outParams.Dispose();
                    vm.Dispose();
                    virtualSystemService.Dispose();

                    // The job-failure branch disposes its objects itself before throwing, because
                    // a throw never reaches the shared cleanup at the end of the method.
                    throw new System.Exception("Failed to create snapshot VM");
                }

            } else if((UInt32)outParams["ReturnValue"] == 0) {
                Console.WriteLine("Snapshot was created successfully.");
                retval = 0;
            } else {
                // The code is captured as text before outParams is disposed, because the exception
                // message is built after the cleanup calls.
                String strErr = outParams["ReturnValue"].ToString();

                // Free resources
                inParams.Dispose();
                outParams.Dispose();
                vm.Dispose();
                virtualSystemService.Dispose();

                // The WMI error number travels only in the message text; Main prints that text and
                // exits with 1.
                throw new Exception("Create virtual system snapshot failed with error = " + strErr);
            }

            // Free resources
            inParams.Dispose();
            outParams.Dispose();
            vm.Dispose();
            virtualSystemService.Dispose();

            // Only 0 can reach this return, since both failure branches throw.
            return retval;
        }

        /////////////////////////////////////////////
        // get the last snapshot
        /////////////////////////////////////////////
        static ManagementObject GetLastVirtualSystemSnapshot(ManagementObject vm) {

            // Stays null when the VM has no related previous-setting objects, which callers then
            // see as having no snapshot.
            ManagementObject latestSnapshot = null;

            // Get the latest snapshot
            ManagementObjectCollection snapshotSettings = vm.GetRelated("Msvm_VirtualSystemsettingData", "Msvm_PreviousSettingData", null, null, "SettingData", "ManagedElement", false, null);
            // Each related object is printed (its path and ElementName) and then overwrites
            // latestSnapshot, so the result is the final object the enumeration yields. If the
            // snapshots arrive in the order A, B, C, all three are printed and C is returned.
            foreach(ManagementObject setting in snapshotSettings) {
                Console.WriteLine(setting.Path.Path);
                Console.WriteLine(setting["ElementName"]);
                latestSnapshot = setting;
            }

            // The caller takes ownership of the returned object and disposes it.
            return latestSnapshot;
        }

        /////////////////////////////////////////////
        // invoke Remove-VMSnapshot
        /////////////////////////////////////////////
        static int RemoveVirtualSystemSnapshot(string vmID) {
            // Stays 1 until the removal succeeds; failures throw.
            int retval = 1;

            // Root\Virtualization Namespace
            ManagementScope scope = new ManagementScope(@"root\virtualization", null);


            ManagementObject virtualSystemService = Utility.GetServiceObject(scope, "Msvm_VirtualSystemManagementService");
            if(virtualSystemService == null) {
                throw new Exception("Remove snapshot fail");
            }


            ManagementObject vm = Utility.GetTargetComputer(vmID, scope);
            if (vm == null)
                vm = Utility.GetTargetComputerByID(vmID, scope);

            if (vm == null) {
                virtualSystemService.Dispose();
                throw new ArgumentException(String.Format("The virtual machine \"{0}\" could not be found.", vmID));
            }

            // Obtain InParameters
            ManagementBaseObject inParams = virtualSystemService.GetMethodParameters("RemoveVirtualSystemSnapshot");
            // The snapshot chosen is the final one from GetLastVirtualSystemSnapshot, which also
            // prints every candidate. When the VM has none, the result is null and reading its
            // Path on the next line throws.
            ManagementObject snapshot = GetLastVirtualSystemSnapshot(vm);
            // The removal is addressed by the snapshot's setting-data path.
            inParams["SnapshotSettingData"] = snapshot.Path.Path;


            // Execute the method
            ManagementBaseObject outParams = virtualSystemService.InvokeMethod("RemoveVirtualSystemSnapshot", inParams, null);

            // Check results
            if((UInt32)outParams["ReturnValue"] == 4096) {
                // Job created. Wait for job to complete.
                if(Utility.JobCompleted(outParams, scope)) {
                    Console.WriteLine("Snapshot was removed successfully.");
                    retval = 0;
                } else {
                    // Free resources
                    inParams.Dispose();
                    outParams.Dispose();
                    // This method owns the snapshot object, so each exit path disposes it along
                    // with the other objects.
                    snapshot.Dispose();
                    vm.Dispose();
                    virtualSystemService.Dispose();

                    throw new System.Exception("Failed to remove snapshot VM");
                }

            } else if((UInt32)outParams["ReturnValue"] == 0) {
                // On immediate success the SnapshotsettingData output value is printed before the
                // confirmation line.
                Console.WriteLine(outParams["SnapshotsettingData"].ToString());
                Console.WriteLine("Snapshot was removed successfully.");
                retval = 0;
            } else {
                String strErr = outParams["ReturnValue"].ToString();

                // Free resources
                inParams.Dispose();
                outParams.Dispose();
                snapshot.Dispose();
                vm.Dispose();
                virtualSystemService.Dispose();

                // As in the other v1 operations, the error number reaches Main only inside the
                // message text.
                throw new Exception("Remove virtual system snapshot failed with error = " + strErr);
            }

            // Free resources
            inParams.Dispose();
            outParams.Dispose();
            snapshot.Dispose();
            vm.Dispose();
            virtualSystemService.Dispose();

            // Returns 0 on success; failures never reach this line.
            return retval;
        }



        /////////////////////////////////////////////
        // invoke Start
        /////////////////////////////////////////////
        static int RequestStateChange(string vmID, string action) {
            // Stays 1 for an unrecognized action and is set to 0 only on success.
            int retval = 1;

            // Root\Virtualization Namespace
            ManagementScope scope = new ManagementScope(@"root\virtualization", null);

            // Find the computer by element name
            ManagementObject vm = Utility.GetTargetComputer(vmID, scope);
            // The VM object is the target of the invocation, because RequestStateChange is called
            // on the VM rather than on a service. For that reason this method looks up no service
            // object.
            if(vm == null)
                vm = Utility.GetTargetComputerByID(vmID, scope);
            // Nothing has been acquired yet, so there is nothing to dispose before throwing.
            if(vm == null)
                throw new ArgumentException(String.Format("The virtual machine \"{0}\" could not be found.", vmID));

            // Obtain InParameters
            ManagementBaseObject inParams = vm.GetMethodParameters("RequestStateChange");

            // The action is compared in lowercase, so "Start" and "START" also match. Main passes
            // the literal strings "start", "stop" and "suspend".
            if(action.ToLower() == "start") {
                // Start maps to RequestedState 2 and stop maps to 3, the same values
                // RequestStateChangeV2 sends.
                inParams["RequestedState"] = 2;
            } else if(action.ToLower() == "stop") {
                inParams["RequestedState"] = 3;
            } else if(action.ToLower() == "suspend") {
                // Suspend uses 32769 in this v1 path, while RequestStateChangeV2 sends 6 for the
                // same action.
                inParams["RequestedState"] = 32769;
            } else {
                // Any other action returns 1 before anything is invoked.
                return retval;
            }


            // Execute the method
            ManagementBaseObject outParams = vm.InvokeMethod("RequestStateChange", inParams, null);

            // Check results
            if((UInt32)outParams["ReturnValue"] == 4096) {
                // Job created. Wait for job to complete.
                if(Utility.JobCompleted(outParams, scope)) {
                    // The success message names the VM by the argument given, not by its
                    // ElementName.
                    Console.WriteLine ("{0} state was changed successfully.", vmID);
                    retval = 0;
                } else {
                    // Free resources
                    inParams.Dispose();
                    outParams.Dispose();
                    vm.Dispose();

                    // The exception carries no WMI code, only the fact that the job did not
                    // complete.
                    throw new System.Exception("Failed to change virtual system state");
                }

            } else if((UInt32)outParams["ReturnValue"] == 0) {
                Console.WriteLine("{0} state was changed successfully.", vmID);
                retval = 0;
            } else {
                string strErr = outParams["ReturnValue"].ToString();

                // Free resources
                inParams.Dispose();
                outParams.Dispose();
                vm.Dispose();

                throw new Exception("Change virtual system state failed with error = " + strErr);
            }

            // Free resources
            inParams.Dispose();
            outParams.Dispose();
            vm.Dispose();

            // Returns 0 after a completed or immediate state change.
            return retval;
        }



        /////////////////////////////////////////////
        // invoke Remove-VM
        /////////////////////////////////////////////
        public static int DestroyVirtualSystem(string vmID) {
            // Stays 1 until the destruction succeeds; failures throw.
            int retval = 1;

            // Root\Virtualization Namespace
            ManagementScope scope = new ManagementScope(@"root\virtualization", null);

            // In the v1 namespace, DestroyVirtualSystem belongs to the management service and
            // takes the VM path as its ComputerSystem argument.
            ManagementObject virtualSystemService = Utility.GetServiceObject(scope, "Msvm_VirtualSystemManagementService");
            if(virtualSystemService == null) {
                throw new Exception("Destory VM fail");
            }

            // Find the computer by element name
            ManagementObject vm = Utility.GetTargetComputer(vmID, scope);
            if (vm == null)
                vm = Utility.GetTargetComputerByID(vmID, scope);
            if (vm == null) {
                virtualSystemService.Dispose();
                throw new ArgumentException(String.Format("The virtual machine \"{0}\" could not be found.", vmID));
            }


            // Obtain InParameters
            ManagementBaseObject inParams = virtualSystemService.GetMethodParameters("DestroyVirtualSystem");
            // Passes the VM by object path, as found by the lookup above.
            inParams["ComputerSystem"] = vm.Path.Path;

            // Execute the method
            ManagementBaseObject outParams = virtualSystemService.InvokeMethod("DestroyVirtualSystem", inParams, null);


            // Check results
            if((UInt32)outParams["ReturnValue"] == 4096) {
                // Job created. Wait for job to complete.
                if(Utility.JobCompleted(outParams, scope)) {
                    // Reached only when the job announced by ReturnValue 4096 completes.
                    Console.WriteLine("VM '{0}' were deleted successfully.", vm["ElementName"]);
                    retval = 0;
                } else {
                    // Free resources
                    inParams.Dispose();
                    outParams.Dispose();
                    vm.Dispose();
                    virtualSystemService.Dispose();

                    throw new System.Exception("Failed to delete VM");
                }

            } else if((UInt32)outParams["ReturnValue"] == 0) {
                Console.WriteLine("VM '{0}' were deleted successfully.", vm["ElementName"]);
                retval = 0;
            } else {
                String strErr = outParams["ReturnValue"].ToString();

                // Free resources
                inParams.Dispose();
                outParams.Dispose();
                vm.Dispose();
                virtualSystemService.Dispose();

                // The error number from ReturnValue is part of the message Main prints.
                throw new Exception("Destroy virtual system failed with error = " + strErr);
            }

            // Free resources
            inParams.Dispose();
            outParams.Dispose();
            vm.Dispose();
            virtualSystemService.Dispose();

            // Returns 0 on success; failures never reach this line.
            return retval;
        }

        /////////////////////////////////////////////
        // invoke Reconnect-VHD
        /////////////////////////////////////////////
        static int ReconnectParentVirtualHardDisk(string childPath, string parentPath, bool force) {

            // Root\Virtualization Namespace
            ManagementScope scope = new ManagementScope(@"root\virtualization", null);


            // The disk reconnect method belongs to the image management service, not the system
            // management service.
            ManagementObject imageService = Utility.GetServiceObject(scope, "Msvm_ImageManagementService");
            if(imageService == null) {
                throw new Exception("Reconnect Parent disk fail");
            }

            // Obtain InParameters
            ManagementBaseObject inParams = imageService.GetMethodParameters("ReconnectParentVirtualHardDisk");
            // The parent and child paths are passed through unchanged, and Force comes from the
            // argument; Main always passes false.
            inParams["ParentPath"] = parentPath;
            inParams["ChildPath"] = childPath;
            inParams["Force"] = force;            

            // Execute the method
            ManagementBaseObject outParams = imageService.InvokeMethod("ReconnectParentVirtualHardDisk", inParams, null);

            // Check results
            if((UInt32)outParams["ReturnValue"] == 0) {
                // The path printed is read back from inParams, which still holds the value set
                // above.
                Console.WriteLine("{0} was reconnected successfully.", inParams["ChildPath"]);
            } else {

                // Free resources
                inParams.Dispose();
                outParams.Dispose();
                imageService.Dispose();

                // The message names only the child path; the service's return code is not
                // included.
                throw new Exception("Unable to reconnect " + childPath);
            }

            // Free resources
            inParams.Dispose();
            outParams.Dispose();
            imageService.Dispose();

            // Returns 0 directly, since every failure has already thrown.
            return 0;
        }
		
		/////////////////////////////////////////////
        // invoke Get-VMState
        /////////////////////////////////////////////
        static int GetVMEnabledState(string vmID) {
            // Becomes the VM's EnabledState when the summary call succeeds, and stays 1 if the
            // returned summary array is empty.
            int retval = 1;
            
            // Root\Virtualization Namespace
            ManagementScope scope = new ManagementScope(@"root\virtualization", null);

            ManagementObject virtualSystemService = Utility.GetServiceObject(scope, "Msvm_VirtualSystemManagementService");
            if(virtualSystemService == null) {
                throw new Exception("Get enable state fail");
            }

            ManagementObject vm = Utility.GetTargetComputer(vmID, scope);
            if (vm == null)
                vm = Utility.GetTargetComputerByID(vmID, scope);
            if (vm == null) {
                virtualSystemService.Dispose();
                throw new ArgumentException(String.Format("The virtual machine \"{0}\" could not be found.", vmID));
            }

            // Retrieve system setting data object of the VM. This object is required to retrieve system settings information.
            ManagementObjectCollection vmSettings = vm.GetRelated("Msvm_VirtualSystemsettingData", "Msvm_SettingsDefineState", null, null, "SettingData", "ManagedElement", false, null);
            // Chosen the same way as in the thumbnail method: the first setting object the
            // association yields, or null, in which case the Path access below throws.
            ManagementObject vmSetting = null;

            foreach (ManagementObject setting in vmSettings) {
                vmSetting = setting;
                break;
            }


            // Obtain InParameters
            ManagementBaseObject inParams = virtualSystemService.GetMethodParameters("GetSummaryInformation");
            // GetSummaryInformation takes arrays, so here a one-element array holds the VM's
            // setting-data path.
            string[] settingData = { vmSetting.Path.Path };
            // Only one kind of information is requested, and the code below reads EnabledState
            // from the returned entry.
            uint[] requestedInformation = { 100 }; // defined in SummaryInformation.RequestedInformation property.


            inParams["SettingData"] = settingData;


            inParams["RequestedInformation"] = requestedInformation;

            // Execute the method
            ManagementBaseObject outParams = virtualSystemService.InvokeMethod("GetSummaryInformation", inParams, null);

            // Check results
            if((UInt32)outParams["ReturnValue"] == 0) {
                // This line is printed before the state is read, so it appears even when the array
                // turns out to be empty.
                Console.WriteLine("Summary information was retrieved successfully.");

                // Get results.
                ManagementBaseObject[] infoArray = (ManagementBaseObject[])outParams["SummaryInformation"];

                // Only the first entry is read. Its EnabledState is printed and converted to an
                // int, and the loop stops.
                foreach(ManagementBaseObject info in infoArray) {
                    Console.WriteLine("\nEnable state: {0}", info["EnabledState"].ToString());
                    // Main returns this number as the process exit code, so callers read the VM
                    // state from the exit code rather than from a fixed 0 or 1.
                    retval = Convert.ToInt32(info["EnabledState"]);
                    break;
                }
            } else {
                // Free resources
                inParams.Dispose();
                outParams.Dispose();
                vm.Dispose();
                virtualSystemService.Dispose();

                // A non-zero ReturnValue releases everything and throws, and Main turns that into
                // exit code 1.
                throw new System.Exception("Failed to retrieve virtual system summary information");
            }

            // Free resources
            inParams.Dispose();
            outParams.Dispose();
            vm.Dispose();
            virtualSystemService.Dispose();


            // Returns the EnabledState value, or 1 when no entry came back.
            return retval;
        }





        /////////////////////////////////////////////
        // invoke Create-recoverycheckpoint
        /////////////////////////////////////////////
        public static int CreateVirtualSystemSnapshotV2(string sHostName, string vmID, string snapshotName, bool bRecovery) {
            // Stays 1 until CreateSnapshot succeeds. Failures throw, so the rename step below runs
            // only after a successful snapshot.
            int retval = 1;

            // Root\Virtualization Namespace
            if (bDebug)
                Console.WriteLine("[Create-recoverycheckpoint] Load scope");
            // Uses the v2 namespace on the named host. For the host "HV01" the scope path is
            // \\HV01\root\virtualization\v2.
            ManagementScope scope = new ManagementScope(@"\\" + sHostName + @"\root\virtualization\v2", null);

            // Get snapshot service
            ManagementObject virtualSystemService = Utility.GetServiceObject(scope, "Msvm_VirtualSystemSnapshotService");
            // In the v2 namespace, snapshot creation belongs to the snapshot service rather than
            // the management service.
            if(virtualSystemService == null) {
                throw new Exception("Create snapshot fail");
            }

            // Find the computer by element name
            if (bDebug)
                Console.WriteLine("[Create-recoverycheckpoint] get VM \"{0}\"", vmID);
            // Uses the same two-step lookup as the v1 methods, run against the host's v2
            // namespace.
            ManagementObject vm = Utility.GetTargetComputer(vmID, scope);
            if (vm == null)
                vm = Utility.GetTargetComputerByID(vmID, scope);
            if (vm == null) {
                virtualSystemService.Dispose();
                throw new ArgumentException(String.Format("The virtual machine \"{0}\" could not be found.", vmID));
            }

            // Obtain InParameters
            ManagementBaseObject inParams = virtualSystemService.GetMethodParameters("CreateSnapshot");
            // The VM's object path tells the service which system to snapshot.
            inParams["AffectedSystem"] = vm.Path.Path;
            if (bDebug)
                Console.WriteLine("[Create-recoverycheckpoint] VM path = \"{0}\"", vm.Path.Path);
            // The flag selects the snapshot type: 32768 for a recovery checkpoint (Main's
            // create-recoverycheckpoint) and 2 for the full snapshot used by snapshot-vm-v2.
            if (bRecovery) {
                // recovery snapshot
                inParams["SnapshotType"] = 32768;

                if(bDebug)
                    Console.WriteLine("[Create-recoverycheckpoint] snapshot type = Recovery");
            } else
                inParams["SnapshotType"] = 2; // full snapshot

            // Execute the method
            if(bDebug)
                Console.WriteLine("[Create-recoverycheckpoint] CreateSnapshot");
            // The call goes to the snapshot service and returns either a finished result or a job
            // reference.
            ManagementBaseObject outParams = virtualSystemService.InvokeMethod("CreateSnapshot", inParams, null);

            // Check results
            if(bDebug)
                Console.WriteLine("[Create-recoverycheckpoint] Return code= {0} ", outParams["ReturnValue"]);
            // A ReturnValue of 4096 means the work continues as a job, and success is then decided
            // by Utility.JobCompleted.
            if((UInt32)outParams["ReturnValue"] == 4096) {
                // Job created. Wait for job to complete.
                if(Utility.JobCompleted(outParams, scope)) {
                    if(bDebug)
                        Console.WriteLine("[Create-recoverycheckpoint] Snapshot was created successfully.");
                    retval = 0;
                } else {
                    // Free resources
                    inParams.Dispose();
                    outParams.Dispose();
                    vm.Dispose();
                    virtualSystemService.Dispose();

                    throw new System.Exception("[Create-recoverycheckpoint] Failed to create snapshot");
                }

            } else if((UInt32)outParams["ReturnValue"] == 0) {
                if(bDebug)
                    Console.WriteLine("[Create-recoverycheckpoint] Snapshot was created successfully.");
                retval = 0;
            } else {
                String strErr = outParams["ReturnValue"].ToString();

                // Free resources
                inParams.Dispose();
                outParams.Dispose();
                vm.Dispose();
                virtualSystemService.Dispose();

                throw new Exception("[Create-recoverycheckpoint] Create snapshot failed with error = " + strErr);
            }

            // Free resources
            inParams.Dispose();
            // The call's parameter objects are released before the rename, which builds its own
            // call. vm stays alive because the latest-snapshot lookup below needs it.
            outParams.Dispose();

            // Always true at this point, because every failure has already thrown.
            if (retval == 0) {
                // Rename the last snapshot
                ManagementObject targetSnapshot = GetLastVirtualSystemSnapshotV2(vm);
                if(targetSnapshot != null) {
                    // RenameSnapshotV2's return value is not used. A failed rename throws instead,
                    // and that exception reaches Main.
                    RenameSnapshotV2(scope, targetSnapshot, snapshotName);
                    targetSnapshot.Dispose();
                }
            }

            vm.Dispose();
            virtualSystemService.Dispose();

            // Returns 0 after a created snapshot, whether or not a rename took place.
            return retval;
        }

        /////////////////////////////////////////////
        // RenameSnapshotV2
        /////////////////////////////////////////////
        static int RenameSnapshotV2(ManagementScope scope, ManagementObject vmSnapshot, string snapshotName) {
            // Stays 1 until ModifySystemSettings succeeds; failures throw.
            int retval = 1;

            // Renaming goes through ModifySystemSettings on the management service, in the same
            // scope as the snapshot.
            ManagementObject virtMgmtSvc = Utility.GetServiceObject(scope, "Msvm_VirtualSystemManagementService");
            if(virtMgmtSvc == null) {
                throw new Exception("Rename snapshot fail");
            }

            // The new name is set on the local copy first, and the service sees it only through
            // the serialized text built on the next line. This assignment must therefore come
            // before GetText.
            vmSnapshot["ElementName"] = snapshotName;

            // Obtain InParameters
            ManagementBaseObject inParams = virtMgmtSvc.GetMethodParameters("ModifySystemSettings");
            // GetText serializes the whole modified instance in the WMI DTD 2.0 XML format, which
            // is how an embedded instance is passed as the SystemSettings argument.
            inParams["SystemSettings"] = vmSnapshot.GetText(TextFormat.WmiDtd20);

            // Execute the method
            ManagementBaseObject outParams = virtMgmtSvc.InvokeMethod("ModifySystemSettings", inParams, null);

            // Check results
            if((UInt32)outParams["ReturnValue"] == 4096) {
                // Job created. Wait for job to complete.
                if(Utility.JobCompleted(outParams, scope)) {
                    if (bDebug)
                        Console.WriteLine("[RenameSnapshotV2] Rename VM successfully.");
                    retval = 0;
                } else {
                    // Free resources
                    inParams.Dispose();
                    outParams.Dispose();
                    virtMgmtSvc.Dispose();

                    throw new System.Exception("[RenameSnapshotV2] Failed to rename VM");
                }

            } else if((UInt32)outParams["ReturnValue"] == 0) {
                if (bDebug)
                    Console.WriteLine("[RenameSnapshotV2] Rename VM successfully.");
                retval = 0;
            } else {
                String strErr = outParams["ReturnValue"].ToString();

                // Free resources
                inParams.Dispose();
                outParams.Dispose();
                virtMgmtSvc.Dispose();

                throw new Exception("[RenameSnapshotV2] Rename VM failed with error = " + strErr);
            }

            // Free resources
            inParams.Dispose();
            outParams.Dispose();
            virtMgmtSvc.Dispose();
            // Returns 0 on success; failures throw.
            return retval;
        }

        /////////////////////////////////////////////
        // invoke Convert-checkpointtoreferencepoint
        /////////////////////////////////////////////
        public static int ConvertLatestSnapshotToReferencePoint(string sHostName, string vmID) {
            // Overwritten by ConvertToReferencePoint's result, which is 0 on success because its
            // failures throw.
            int retval = 1;

            // Root\Virtualization Namespace
            if (bDebug)
                Console.WriteLine("[ConvertLatestSnapshotToReferencePoint] Load scope");
            // Uses the v2 namespace on the named host, addressed the same way as in
            // CreateVirtualSystemSnapshotV2.
            ManagementScope scope = new ManagementScope(@"\\" + sHostName + @"\root\virtualization\v2", null);

            // Get snapshot service
            ManagementObject virtualSystemService = Utility.GetServiceObject(scope, "Msvm_VirtualSystemSnapshotService");
            // The snapshot service is needed both for this precondition check and for the
            // ConvertToReferencePoint call below.
            if (virtualSystemService == null) {
                throw new Exception("Convert reference point fail");
            }

            // Find the computer by element name
            if (bDebug)
                Console.WriteLine("[ConvertLatestSnapshotToReferencePoint] get VM \"{0}\"", vmID);
            ManagementObject vm = Utility.GetTargetComputer(vmID, scope);
            if (vm == null)
                vm = Utility.GetTargetComputerByID(vmID, scope);
            if (vm == null) {
                virtualSystemService.Dispose();
                throw new ArgumentException(String.Format("The virtual machine \"{0}\" could not be found.", vmID));
            }

            // Only the latest snapshot is converted; older snapshots are left as they are.
            ManagementObject targetSnapshot = GetLastVirtualSystemSnapshotV2(vm);
            //Check snapshots
            if (targetSnapshot == null) {
                // With no snapshot there is nothing to convert, so the VM and the service are
                // released and the error goes to Main.
                vm.Dispose();
                virtualSystemService.Dispose();
                throw new ArgumentException(String.Format("The virtual machine \"{0}\" does not contain checkpoint.", vmID));
            }

            // The scope and the service are lent to ConvertToReferencePoint, which uses them
            // without disposing them; they are released here together with the snapshot.
            retval = ConvertToReferencePoint(scope, virtualSystemService, targetSnapshot);

            // Free object
            targetSnapshot.Dispose();
            vm.Dispose();
            virtualSystemService.Dispose();

            // Returns 0 after a successful conversion; failed conversions throw.
            return retval;
        }

        /////////////////////////////////////////////
        // Convert-ToReferencePoint
        /////////////////////////////////////////////
        static int ConvertToReferencePoint(ManagementScope scope, ManagementObject virtualSystemService, ManagementObject vmSnapshot) {
            // Stays 1 only until a success branch sets it to 0; every failure throws.
            int retval = 1;

            // The snapshot's InstanceID is printed whether or not debug mode is on.
            Console.WriteLine(vmSnapshot["InstanceID"]);

            // Obtain InParameters
            ManagementBaseObject inParams = virtualSystemService.GetMethodParameters("ConvertToReferencePoint");
            // The snapshot to convert is identified by its object path.
            inParams["AffectedSnapshot"] = vmSnapshot.Path.Path;

            // Execute the method
            ManagementBaseObject outParams = virtualSystemService.InvokeMethod("ConvertToReferencePoint", inParams, null);

            // Check results
            if((UInt32)outParams["ReturnValue"] == 4096) {
                // Job created. Wait for job to complete.
                if(Utility.JobCompleted(outParams, scope)) {
                    Console.WriteLine("Reference point was created successfully.");
                    retval = 0;
                } else {
                    // Free resources
                    inParams.Dispose();
                    // Only the parameter objects are disposed before throwing. The scope, the
                    // service and the snapshot belong to the caller.
                    outParams.Dispose();

                    throw new System.Exception("Failed to create reference point VM");
                }

            } else if((UInt32)outParams["ReturnValue"] == 0) {
                Console.WriteLine("Reference point was created successfully.");
                retval = 0;
            } else {
                String strErr = outParams["ReturnValue"].ToString();

                // Free resources
                inParams.Dispose();
                outParams.Dispose();

                throw new Exception("Create virtual system Reference point failed with error = " + strErr);
            }

            // Free resources
            inParams.Dispose();
            outParams.Dispose();

            // Returns 0 on success; failures never reach this return.
            return retval;
        }

        /////////////////////////////////////////////
        // invoke GetLastVirtualSystemSnapshotV2()
        /////////////////////////////////////////////
        static ManagementObject GetLastVirtualSystemSnapshotV2(ManagementObject vm) {

            // Stays null when the association yields nothing. Callers treat that as the VM having
            // no checkpoint.
            ManagementObject latestSnapshot = null;

            // Get the latest snapshot
            ManagementObjectCollection snapshotSettings = vm.GetRelated("Msvm_VirtualSystemsettingData", "Msvm_MostCurrentSnapshotInBranch", null, null, "Dependent", "Antecedent", false, null);
            // Walks every object the Msvm_MostCurrentSnapshotInBranch association yields, with the
            // VM in the Antecedent role and the snapshot setting data as Dependent. The final
            // object wins.
            foreach(ManagementObject setting in snapshotSettings) {
                latestSnapshot = setting;
            }

            // Ownership of the returned object passes to the caller, which disposes it.
            return latestSnapshot;
        }


        /////////////////////////////////////////////
        // invoke destoryReferencePoints
        /////////////////////////////////////////////
        public static int destoryReferencePoints(string sHostName, string vmID) {
            // Stays 1 when the VM has no reference points, so an empty set reaches Main as exit
            // code 1. Each successful destroy sets it to 0.
            int retval = 1;

            // Root\Virtualization Namespace
            if (bDebug)
                Console.WriteLine("[Destory-ReferencePoints] Load scope");
            // Uses the v2 namespace on the named host.
            ManagementScope scope = new ManagementScope(@"\\" + sHostName + @"\root\virtualization\v2", null);


            // The snapshot service is fetched and checked for null but is not otherwise called; it
            // is disposed together with the VM at the end.
            ManagementObject virtualSystemService = Utility.GetServiceObject(scope, "Msvm_VirtualSystemSnapshotService");
            if(virtualSystemService == null) {
                throw new Exception("Destory reference points fail");
            }

            // Find the computer by element name
            if (bDebug)
                Console.WriteLine("[Destory-ReferencePoints] get VM \"{0}\"", vmID);
            ManagementObject vm = Utility.GetTargetComputer(vmID, scope);
            if (vm == null)
                vm = Utility.GetTargetComputerByID(vmID, scope);
            if (vm == null) {
                virtualSystemService.Dispose();
                throw new ArgumentException(String.Format("The virtual machine \"{0}\" could not be found.", vmID));
            }

            // Fetches every reference point associated with the VM through
            // Msvm_ReferencePointOfVirtualSystem, with no role restriction.
            ManagementObjectCollection vmSettings = vm.GetRelated("Msvm_VirtualSystemReferencePoint", "Msvm_ReferencePointOfVirtualSystem", null, null, null, null, false, null);

            // Destroying a reference point is a method of the reference point service, which is
            // separate from the snapshot service above.
            ManagementObject virtMgmtSvc = Utility.GetServiceObject(scope, "Msvm_VirtualSystemReferencePointService");
            // Remove all reference point
            foreach (ManagementObject setting in vmSettings) {
                // Reference points are destroyed one at a time in enumeration order. The first
                // failure throws and ends the loop, so the ones already destroyed stay gone and
                // the rest remain in place.
                if (bDebug) {
                    Console.WriteLine("[destoryReferencePoints] refernce point path = {0}", setting.Path.Path);
                    Console.WriteLine("[destoryReferencePoints]          name = {0}", setting["ElementName"]);
                }

                // Obtain InParameters
                ManagementBaseObject inParams = virtMgmtSvc.GetMethodParameters("DestroyReferencePoint");
                // Each reference point is addressed by its own object path.
                inParams["AffectedReferencePoint"] = setting.Path.Path;

                // Execute the method
                ManagementBaseObject outParams = virtMgmtSvc.InvokeMethod("DestroyReferencePoint", inParams, null);

                // Check results
                if((UInt32)outParams["ReturnValue"] == 4096) {
                    // Job created. Wait for job to complete.
                    if(Utility.JobCompleted(outParams, scope)) {
                        // Reached only when the job for this reference point completes.
                        Console.WriteLine("Reference point was remove successfully.");
                        retval = 0;
                    } else {
                        // Free resources
                        inParams.Dispose();
                        outParams.Dispose();
                        virtMgmtSvc.Dispose();
                        vm.Dispose();
                        virtualSystemService.Dispose();

                        // Before throwing, every object this method holds is released, because the
                        // cleanup after the loop is never reached.
                        throw new System.Exception("Failed to remove reference point");
                    }

                } else if((UInt32)outParams["ReturnValue"] == 0) {
                    Console.WriteLine("Reference point was remove successfully.");
                    retval = 0;
                } else {
                    String strErr = outParams["ReturnValue"].ToString();

                    // Free resources
                    inParams.Dispose();
                    outParams.Dispose();
                    virtMgmtSvc.Dispose();
                    vm.Dispose();
                    virtualSystemService.Dispose();

                    // The error number from ReturnValue is carried in the message Main prints.
                    throw new Exception("Remove virtual system Reference point failed with error = " + strErr);
                }

                // Free resources
                inParams.Dispose();
                // Each iteration releases its own parameter objects before moving on to the next
                // reference point.
                outParams.Dispose();
            }

            // Free resources
            virtMgmtSvc.Dispose();
            vm.Dispose();
            virtualSystemService.Dispose();

            // Returns 0 if at least one reference point was destroyed, or 1 if there were none.
            return retval;
        }

        /////////////////////////////////////////////
        // invoke Remove-VMSnapshot-v2
        /////////////////////////////////////////////
        public static int DestorySnapshotV2(string sHostName, string vmID, string snapshotName, bool bIncludeRecovery) {
            // Stays 1 when there is no snapshot, when the name does not match, or when the destroy
            // call or its job fails; only a completed destroy sets it to 0. A failed destroy call
            // or job does not throw here.
            int retval = 1;

            // Root\Virtualization Namespace
            if (bDebug)
                Console.WriteLine("[Destroy-Snapshot] Load scope");
            // The scope path is printed regardless of the debug flag. The regular string "\\\\"
            // gives the same two backslashes as the verbatim @"\\" used to build the scope.
            Console.WriteLine("Load scope {0}", "\\\\" + sHostName + @"\root\virtualization\v2");
            ManagementScope scope = new ManagementScope(@"\\" + sHostName + @"\root\virtualization\v2", null);


            // The v2 snapshot service provides DestroySnapshot.
            ManagementObject virtualSystemService = Utility.GetServiceObject(scope, "Msvm_VirtualSystemSnapshotService");
            if(virtualSystemService == null) {
                throw new Exception("Destory SnapshotVM fail");
            }

            // Find the computer by element name
            if (bDebug)
                Console.WriteLine("[Destroy-Snapshot] get VM \"{0}\"", vmID);
            // Uses the same two-step lookup as the other methods, run against the host's v2
            // namespace.
            ManagementObject vm = Utility.GetTargetComputer(vmID, scope);
            if (vm == null)
                vm = Utility.GetTargetComputerByID(vmID, scope);
            if (vm == null) {
                virtualSystemService.Dispose();
                throw new ArgumentException(String.Format("The virtual machine \"{0}\" could not be found.", vmID));
            }

            // Only the most recent snapshot is considered; older snapshots are never matched or
            // deleted here.
            ManagementObject targetSnapshot = GetLastVirtualSystemSnapshotV2(vm);
            // A given name acts as a case-insensitive wildcard filter, because both strings are
            // uppercased before MatchWildcardString. The name "backup*" becomes
            // ^[B][A][C][K][U][P].*$, which matches a snapshot named "Backup-1" but not one named
            // "Daily". An empty name skips the check and deletes whichever snapshot is latest.
            if(targetSnapshot != null) {
                // Delete specify snapshot
                if (snapshotName.Length > 0 && MatchWildcardString(snapshotName.ToUpper(), targetSnapshot["ElementName"].ToString().ToUpper()) == false) {
                    // When the name does not match, everything is released and the method returns
                    // 1 without deleting anything.
                    targetSnapshot.Dispose();
                    vm.Dispose();
                    virtualSystemService.Dispose();
                    return retval;
                }

                // Obtain InParameters
                ManagementBaseObject inParams = virtualSystemService.GetMethodParameters("DestroySnapshot");
                // The snapshot to destroy is identified by its object path.
                inParams["AffectedSnapshot"] = targetSnapshot.Path.Path;
                if(bDebug)
                    Console.WriteLine("[Destory-Snapshot] VM snapshot path = \"{0}\"", targetSnapshot.Path.Path);
                // Execute the method
                ManagementBaseObject outParams = virtualSystemService.InvokeMethod("DestroySnapshot", inParams, null);

                // Check results
                if(bDebug)
                    Console.WriteLine("[Destory-Snapshot] Return code= {0} ", outParams["ReturnValue"]);
                // A non-zero code other than 4096, or a job that JobCompleted reports as
                // unfinished, leaves retval at 1 and falls through to the cleanup instead of
                // throwing.
                if((UInt32)outParams["ReturnValue"] == 4096) {
                    // Job created. Wait for job to complete.
                    if(Utility.JobCompleted(outParams, scope)) {
                        if(bDebug)
                            Console.WriteLine("[Destory-Snapshot] Snapshot was destory successfully.");
                        retval = 0;
                    }

                } else if((UInt32)outParams["ReturnValue"] == 0) {

                    if(bDebug)
                        Console.WriteLine("[Destory-Snapshot] Snapshot was destory successfully.");
                    retval = 0;
                }

                // The cleanup for the destroy call runs on success and failure alike.
                inParams.Dispose();
                outParams.Dispose();
                targetSnapshot.Dispose();
            }

            vm.Dispose();
            virtualSystemService.Dispose();

            // Returns 0 only after a completed destroy, and 1 in every other case that does not
            // throw.
            return retval;
        }

        /////////////////////////////////////////////
        // invoke Remove-VM
        /////////////////////////////////////////////
        public static int DestroyVirtualSystemV2(string vmID) {
            // Stays 1 until the destruction succeeds; failures throw.
            int retval = 1;

            // Root\Virtualization Namespace
            ManagementScope scope = new ManagementScope(@"root\virtualization\v2", null);


            // This V2 variant uses the v2 namespace on the local machine only, unlike the V2
            // methods that take a host name. It calls DestroySystem with the VM path as
            // AffectedSystem.
            ManagementObject virtualSystemService = Utility.GetServiceObject(scope, "Msvm_VirtualSystemManagementService");
            if(virtualSystemService == null) {
                throw new Exception("Destory VM fail");
            }

            // Find the computer by element name
            ManagementObject vm = Utility.GetTargetComputer(vmID, scope);
            if (vm == null)
                vm = Utility.GetTargetComputerByID(vmID, scope);
            if (vm == null) {
                virtualSystemService.Dispose();
                throw new ArgumentException(String.Format("The virtual machine \"{0}\" could not be found.", vmID));
            }


            // Obtain InParameters
            ManagementBaseObject inParams = virtualSystemService.GetMethodParameters("DestroySystem");
            // The VM is passed by object path.
            inParams["AffectedSystem"] = vm.Path.Path;

            // Execute the method
            ManagementBaseObject outParams = virtualSystemService.InvokeMethod("DestroySystem", inParams, null);


            // Check results
            if((UInt32)outParams["ReturnValue"] == 4096) {
                // Job created. Wait for job to complete.
                if(Utility.JobCompleted(outParams, scope)) {
                    Console.WriteLine("VM '{0}' were deleted successfully.", vm["ElementName"]);
                    retval = 0;
                } else {
                    // Free resources
                    inParams.Dispose();
                    outParams.Dispose();
                    vm.Dispose();
                    virtualSystemService.Dispose();

                    // Before throwing, the job-failure branch releases everything, because the
                    // shared cleanup is never reached.
                    throw new System.Exception("Failed to delete VM");
                }

            } else if((UInt32)outParams["ReturnValue"] == 0) {
                Console.WriteLine("VM '{0}' were deleted successfully.", vm["ElementName"]);
                retval = 0;
            } else {
                String strErr = outParams["ReturnValue"].ToString();

                // Free resources
                inParams.Dispose();
                outParams.Dispose();
                vm.Dispose();
                virtualSystemService.Dispose();

                // The error number from ReturnValue is part of the message Main prints.
                throw new Exception("Destroy virtual system failed with error = " + strErr);
            }

            // Free resources
            inParams.Dispose();
            outParams.Dispose();
            vm.Dispose();
            virtualSystemService.Dispose();

            // Returns 0 on success; failures never reach this line.
            return retval;
        }

        /////////////////////////////////////////////
        // invoke Start-VM-v2
        /////////////////////////////////////////////
        static int RequestStateChangeV2(string sHostName, string vmID, string action) {
            // Stays 1 for an unrecognized action and is set to 0 only on success.
            int retval = 1;

            // Root\Virtualization Namespace
            ManagementScope scope = new ManagementScope(@"\\" + sHostName + @"\root\virtualization\v2", null);

            // Find the computer by element name
            ManagementObject vm = Utility.GetTargetComputer(vmID, scope);
            // The lookup runs against the remote host's v2 namespace. No service object is needed,
            // because the method is invoked on the VM itself.
            if(vm == null)
                vm = Utility.GetTargetComputerByID(vmID, scope);
            if(vm == null)
                throw new ArgumentException(String.Format("The virtual machine \"{0}\" could not be found.", vmID));

            // Obtain InParameters
            ManagementBaseObject inParams = vm.GetMethodParameters("RequestStateChange");

            // The action is matched in lowercase, as in the v1 method; start maps to 2 and stop to
            // 3.
            if(action.ToLower() == "start") {
                inParams["RequestedState"] = 2;
            } else if(action.ToLower() == "stop") {
                inParams["RequestedState"] = 3;
            } else if(action.ToLower() == "suspend") {
                // In the v2 path, suspend is sent as RequestedState 6.
                inParams["RequestedState"] = 6;
            } else {
                // Here the unknown-action path releases the parameter object and the VM before
                // returning 1.
                inParams.Dispose();
                vm.Dispose();
                return retval;
            }


            // Execute the method
            ManagementBaseObject outParams = vm.InvokeMethod("RequestStateChange", inParams, null);

            // Check results
            if((UInt32)outParams["ReturnValue"] == 4096) {
                // Job created. Wait for job to complete.
                if(Utility.JobCompleted(outParams, scope)) {
                    // The success message names the VM by the argument given.
                    Console.WriteLine("{0} state was changed successfully.", vmID);
                    retval = 0;
                } else {
                    // Free resources
                    inParams.Dispose();
                    outParams.Dispose();
                    vm.Dispose();

                    throw new System.Exception("Failed to change virtual system state");
                }

            } else if((UInt32)outParams["ReturnValue"] == 0) {
                Console.WriteLine("{0} state was changed successfully.", vmID);
                retval = 0;
            } else {
                string strErr = outParams["ReturnValue"].ToString();

                // Free resources
                inParams.Dispose();
                outParams.Dispose();
                vm.Dispose();

                throw new Exception("Change virtual system state failed with error = " + strErr);
            }

            // Free resources
            inParams.Dispose();
            outParams.Dispose();
            vm.Dispose();

            // Returns 0 after a completed or immediate state change.
            return retval;
        }

        /////////////////////////////////////////////
        // invoke Reconnect-VHD-v2
        /////////////////////////////////////////////
        static int ReconnectParentVirtualHardDiskV2(string sHostName, string childPath, string parentPath, bool force) {

            // Root\Virtualization Namespace
            ManagementScope scope = new ManagementScope(@"\\" + sHostName + @"\root\virtualization\v2", null);


            // The image management service in the host's v2 namespace provides
            // SetParentVirtualHardDisk.
            ManagementObject imageService = Utility.GetServiceObject(scope, "Msvm_ImageManagementService");
            if(imageService == null) {
                throw new Exception("Reconnect virtual disk fail");
            }

            // Obtain InParameters
            ManagementBaseObject inParams = imageService.GetMethodParameters("SetParentVirtualHardDisk");
            // The v2 method takes the same two paths as the v1 reconnect, and the force flag is
            // sent as IgnoreIDMismatch. Main always passes false.
            inParams["ParentPath"] = parentPath;
            inParams["ChildPath"] = childPath;
            inParams["IgnoreIDMismatch"] = force;

            // Execute the method
            ManagementBaseObject outParams = imageService.InvokeMethod("SetParentVirtualHardDisk", inParams, null);

            // Check results
            if((UInt32)outParams["ReturnValue"] == 0) {
                // Only ReturnValue 0 counts as success; any other value, including 4096, throws.
                Console.WriteLine("{0} was reconnected successfully.", inParams["ChildPath"]);
            } else {
                // Free resources
                inParams.Dispose();
                outParams.Dispose();
                imageService.Dispose();

                throw new Exception("Unable to reconnect " + childPath);
            }

            // Free resources
            inParams.Dispose();
            outParams.Dispose();
            imageService.Dispose();

            // Returns 0 directly, since every failure has already thrown.
            return 0;
        }
		
		/////////////////////////////////////////////
        // invoke Get-VMState-v2
        /////////////////////////////////////////////
        static int GetVMEnabledStateV2(string sHostName, string vmID) {
            // Becomes the VM's EnabledState on success, and stays 1 if the returned summary array
            // is empty.
            int retval = 1;
            
            // Root\Virtualization Namespace
            ManagementScope scope = new ManagementScope(@"\\" + sHostName + @"\root\virtualization\v2", null);

            // GetSummaryInformation belongs to the management service in the host's v2 namespace.
            ManagementObject virtualSystemService = Utility.GetServiceObject(scope, "Msvm_VirtualSystemManagementService");
            if(virtualSystemService == null) {
                throw new Exception("Get VM EnabledState fail");
            }

            ManagementObject vm = Utility.GetTargetComputer(vmID, scope);
            if (vm == null)
                vm = Utility.GetTargetComputerByID(vmID, scope);
            // When neither lookup finds the VM, the exception goes to Main, which prints it and
            // exits with 1.
            if (vm == null) {
                throw new ArgumentException(String.Format("The virtual machine \"{0}\" could not be found.", vmID));
            }

            // Retrieve system setting data object of the VM. This object is required to retrieve system settings information.
            ManagementObjectCollection vmSettings = vm.GetRelated("Msvm_VirtualSystemsettingData", "Msvm_SettingsDefineState", null, null, "SettingData", "ManagedElement", false, null);
            // Selected the same way as in GetVMEnabledState: the first related setting object, or
            // null, in which case the Path access below throws.
            ManagementObject vmSetting = null;

            foreach (ManagementObject setting in vmSettings) {
                vmSetting = setting;
                break;
            }


            // Obtain InParameters
            ManagementBaseObject inParams = virtualSystemService.GetMethodParameters("GetSummaryInformation");
            // A one-element array holds the VM's setting-data path, because the method takes
            // arrays.
            string[] settingData = { vmSetting.Path.Path };
            uint[] requestedInformation = { 100 }; // defined in SummaryInformation.RequestedInformation property.


            inParams["SettingData"] = settingData;


            inParams["RequestedInformation"] = requestedInformation;

            // Execute the method
            ManagementBaseObject outParams = virtualSystemService.InvokeMethod("GetSummaryInformation", inParams, null);

            // Check results
            if((UInt32)outParams["ReturnValue"] == 0) {
                // This line is printed before the state is read, so it appears even when the array
                // is empty.
                Console.WriteLine("Summary information was retrieved successfully.");

                // Get results.
                ManagementBaseObject[] infoArray = (ManagementBaseObject[])outParams["SummaryInformation"];

                foreach(ManagementBaseObject info in infoArray) {
                    Console.WriteLine("\nEnable state: {0}", info["EnabledState"].ToString());
                    // Only the first entry is used, and its EnabledState becomes this method's
                    // result and therefore the process exit code.
                    retval = Convert.ToInt32(info["EnabledState"]);
                    break;
                }
            } else {
                // Free resources
                inParams.Dispose();
                outParams.Dispose();
                vm.Dispose();
                virtualSystemService.Dispose();

                throw new System.Exception("Failed to retrieve virtual system summary information");
            }

            // Free resources
            inParams.Dispose();
            outParams.Dispose();
            vm.Dispose();
            virtualSystemService.Dispose();


            // Returns the EnabledState value, or 1 when no entry came back.
            return retval;
        }

        /////////////////////////////////////////////
        // invoke MatchWildcardString
        // check input is contains pattern string
        /////////////////////////////////////////////
        static bool MatchWildcardString(string pattern, string input) {
            // The regex is built one pattern character at a time and anchored at both ends, so the
            // whole input must match the pattern, not just contain it.
            string regexPattern = "^";
            foreach (char c in pattern) {
                switch (c) {
                    // An asterisk matches any run of characters, including an empty one.
                    case '*': { regexPattern += ".*"; break; }
                    // A question mark matches exactly one character.
                    case '?': { regexPattern += "."; break; }
                    // Every other character is wrapped in its own one-character class, which makes
                    // most regex metacharacters, such as '.' or '+', match literally. The pattern
                    // "A.B" becomes ^[A][.][B]$.
                    default: { regexPattern += "[" + c + "]"; break; }
                }
            }

            // Matching is case-sensitive, so DestorySnapshotV2 uppercases both sides first. An
            // empty pattern yields ^$, which matches only an empty input.
            return new System.Text.RegularExpressions.Regex(regexPattern + "$").IsMatch(input);
        }

        /////////////////////////////////////////////
        // parser input argument
        /////////////////////////////////////////////
        static int Main(string[] args) {
            // Debug tracing is switched on for every run before the arguments are examined.
            bDebug = true;
            // Runs with fewer than two arguments never reach the dispatcher. No arguments returns
            // -1, "print-help" prints the usage text and returns 1, and any other single argument
            // returns 1.
            if(args != null && args.Length < 2) {
                if(args.Length < 1)
                    return -1;

                // print help message
                if(args[0] == "print-help") {
                    // The usage text is printed only for the exact lowercase argument
                    // "print-help".
                    Console.WriteLine("Usage: [option] vmName [snapshot name] [debug]");
                    Console.WriteLine("");

                    Console.WriteLine("HyperV cmd (Start from Windows 2008):");
                    Console.WriteLine("       Snapshot-vm : create snapshot");
                    Console.WriteLine("       Remove-VMSnapshot : delete snapshot");
                    Console.WriteLine("       Start-VM : start VM");
                    Console.WriteLine("       Stop-VM : stop VM");
                    Console.WriteLine("       Suspend-VM : suspend VM");
                    Console.WriteLine("       Remove-VM : destroy VM");
                    Console.WriteLine("       Get-Thumbnail : get thumbnailImage");
                    Console.WriteLine("       Reconnect-VHD ChildPath ParentPath: Reconnect VHD");
					Console.WriteLine("       Get-VMState : get VM running state");
					
                    Console.WriteLine("");
                    Console.WriteLine("HyperV cmd (Start from Windows 2012):");
                    Console.WriteLine("       Destory-backupsnapshot: Remove recovery checkpoint");

                    Console.WriteLine("");
                    Console.WriteLine("HyperV-V2 cmd (Start from Windows 2012 R2):");
                    Console.WriteLine("       Snapshot-vm-v2 : create snapshot");
                    Console.WriteLine("       Remove-VMSnapshot-v2 : delete snapshot/checkpoint");
                    Console.WriteLine("       Start-VM-v2 : start VM");
                    Console.WriteLine("       Stop-VM-v2 : stop VM");
                    Console.WriteLine("       Suspend-VM-v2 : suspend VM");
                    Console.WriteLine("       Remove-VM-v2 : destroy VM");
                    Console.WriteLine("       Reconnect-VHD-v2 ChildPath ParentPath: Reconnect VHD");
					Console.WriteLine("       Get-VMState-v2 : get VM running state");

                    Console.WriteLine("");
                    Console.WriteLine("HyperV-V2 cmd (Start from Windows 2016):");
                    Console.WriteLine("       Create-recoverycheckpoint: Create recovery checkpoint");
                    Console.WriteLine("       Convert-checkpoint: Convert recovery checkpoint to reference point");
                    Console.WriteLine("       Destory-referencepoints: Destory all reference points");

                    // Printing help still exits with 1.
                    return 1;
                }


                return 1;
            }

            // Everything from here on is inside one try block. A missing argument index, a WMI
            // error and an exception thrown by an operation all end in the catch below, with exit
            // code 1.
            try {                

                // A trailing "debug" argument sets the flag, which Main has already set to true
                // above.
                if (args[args.Length - 1] == "debug")
                    bDebug = true;

                // Commands are matched case-insensitively against args[0] in turn, and the first
                // match returns its result as the exit code. The v1 snapshot, state and
                // get-vmstate commands take the VM from args[2] and leave args[1] unread, while
                // remove-vm and get-thumbnail take it from args[1].
                if (args[0].ToLower() == "snapshot-vm")
                    return CreateVirtualSystemSnapshot(args[2]);
                // The V2 commands pass args[1] as the host and args[2] as the VM. "snapshot-vm-v2
                // HV01 MyVM daily" calls CreateVirtualSystemSnapshotV2("HV01", "MyVM", "daily",
                // false); with only three arguments, reading args[3] throws and Main returns 1.
                if(args[0].ToLower() == "snapshot-vm-v2")
                    return CreateVirtualSystemSnapshotV2(args[1], args[2], args[3], false);

                if (args[0].ToLower() == "remove-vmsnapshot")
                    return RemoveVirtualSystemSnapshot(args[2]);
                // remove-vmsnapshot-v2 passes args[3] as a wildcard filter on the name of the
                // latest snapshot, and an empty string deletes it unconditionally.
                if(args[0].ToLower() == "remove-vmsnapshot-v2")
                    return DestorySnapshotV2(args[1], args[2], args[3], false);

                if (args[0].ToLower() == "start-vm")
                    return RequestStateChange(args[2], "start");
                // start-vm-v2 sends RequestedState 2 to the VM on the host named by args[1].
                if(args[0].ToLower() == "start-vm-v2")
                    return RequestStateChangeV2(args[1], args[2], "start");

                if (args[0].ToLower() == "stop-vm")
                    return RequestStateChange(args[2], "stop");
                if(args[0].ToLower() == "stop-vm-v2")
                    return RequestStateChangeV2(args[1], args[2], "stop");

                if (args[0].ToLower() == "suspend-vm")
                    return RequestStateChange(args[2], "suspend");
                // suspend-vm-v2 sends RequestedState 6, while the v1 suspend-vm sends 32769.
                if(args[0].ToLower() == "suspend-vm-v2")
                    return RequestStateChangeV2(args[1], args[2], "suspend");

                if (args[0].ToLower() == "remove-vm")
                    return DestroyVirtualSystem(args[1]);
                // remove-vm-v2 reads the VM from args[1] and takes no host argument, which matches
                // DestroyVirtualSystemV2's local scope.
                if(args[0].ToLower() == "remove-vm-v2")
                    return DestroyVirtualSystemV2(args[1]);

                // args[2] is the output file path for the thumbnail image.
                if (args[0].ToLower() == "get-thumbnail")
                    return GetVirtualSystemThumbnailImage(args[1], args[2]);

                // reconnect-vhd reads the child path from args[2] and the parent path from
                // args[3]; both reconnect variants pass false for the force flag.
                if (args[0].ToLower() == "reconnect-vhd")
                    return ReconnectParentVirtualHardDisk(args[2], args[3], false);
                if (args[0].ToLower() == "reconnect-vhd-v2")
                    return ReconnectParentVirtualHardDiskV2(args[1], args[2], args[3], false);
					
                // get-vmstate returns the VM's EnabledState value, so the exit code carries the
                // state rather than success or failure.
                if (args[0].ToLower() == "get-vmstate")
                    return GetVMEnabledState(args[2]);
                if (args[0].ToLower() == "get-vmstate-v2")
                    return GetVMEnabledStateV2(args[1], args[2]);

                // destory-backupsnapshot calls the same destroy method as remove-vmsnapshot-v2,
                // with the last argument set to true.
                if (args[0].ToLower() == "destory-backupsnapshot")
                    return DestorySnapshotV2(args[1], args[2], args[3], true);

                // V2 function (2016)
                if(args[0].ToLower() == "create-recoverycheckpoint")
                    return CreateVirtualSystemSnapshotV2(args[1], args[2], args[3], true);

                // The command must be spelled out in full here, since only
                // "convert-checkpointtoreferencepoint" is matched.
                if (args[0].ToLower() == "convert-checkpointtoreferencepoint")
                    return ConvertLatestSnapshotToReferencePoint(args[1], args[2]);

                // Removes every reference point of the VM on the host named by args[1].
                if(args[0].ToLower() == "destory-referencepoints")
                    return destoryReferencePoints(args[1], args[2]);

            } catch (Exception ex) {
                // Only the exception message goes to standard error; the stack trace is not
                // printed.
                Console.Error.WriteLine(ex.Message);
            }


            // Reached after a caught exception, or when args[0] matches no command.
            return 1;
        }

        #endregion
    }
}
