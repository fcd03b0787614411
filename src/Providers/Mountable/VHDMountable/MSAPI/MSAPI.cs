/*
 * Implements IVHDAPI on top of the Hyper-V image management service reached through WMI
 * (System.Management). The WMI calls share one pattern: CreateImagingManagementObject finds the
 * Msvm_ImageManagementService object or throws NotSupportedException, the method's input
 * parameters are filled and the method is invoked, and Utility.GetInvokeResult turns the output
 * into a return code, an optional job object and an error text. A failing code raises
 * MSAPIException, usually after a log line. WindowsInfo.Instance.IsServerPost2008R2 chooses the
 * WMI namespace and whether disk information comes from GetVirtualHardDiskInfo or
 * GetVirtualHardDiskSettingData, whose XML text GetProperty reads.
 */
using System;
using System.Linq;
using System.Management;
using WelmeVio.IO;
using WelmeVio.Logging;
using WelmeVio.Traverser;
using MountToolLib.Configuration;
using System.Xml;
using WelmeVio.SupportedApplications;

namespace MountToolLib.Providers.Mountable.VHDMountable.MSAPI {
    public class MSAPI : IVHDAPI {

        /// <summary>
        /// Shown to the user when mounting fails with the file-format version message, suggesting a
        /// local copy of the backup.
        /// </summary>
        private static readonly string lsUnsupportedVhdOrFileSystem = "The selected vhd file or the file system type is not supported. Try copying the backup locally and mounting from there.";
        private static readonly string lsTheMicrosoftImagingAPIIsNotAvailableOnThisComputer = "The Microsoft Imaging API is not available on this computer";

        /// <summary>
        /// Read from the registry through MountableUtils on every access; IsVhdApiAvailable reports
        /// false when this flag is not set.
        /// </summary>
        public static bool AllowHyperVAPI {
            get {
                return MountableUtils.CheckRegistryForAllowedAPI("AllowMSHyperVAPI");
            }
        }

        #region IVHDAPI Members

        /// <summary>
        /// Null paths and any path ending in "vhdx" (compared in lower case, so "disk.VHDX" too)
        /// are rejected; other paths are accepted unless they lie on a sparse filesystem.
        /// </summary>
        public bool SupportsVHD(string vhd) {
            if (vhd == null) {
                return false;
            }
            if (vhd.ToLower().EndsWith("vhdx")) {
                return false;
            }
            SparseFilesystem sfs = SparseFilesystem.Instance;
            return (!sfs.IsSparseFilesystem(vhd));
        }

        /// <summary>
        /// This API never offers differencing disks based on an AVHD parent.
        /// </summary>
        public bool SupportsDifferencingToAVHD {
            get { return false; }
        }

        /// <summary>
        /// Throwing wrapper used by every WMI call here; IsVhdApiAvailable calls
        /// GetImagingManagementObject directly so that a missing service yields false instead of an
        /// exception.
        /// </summary>
        protected ManagementObject CreateImagingManagementObject() {
            ManagementObject imageManagementService = GetImagingManagementObject();
            if (imageManagementService == null) {
                throw new NotSupportedException(lsTheMicrosoftImagingAPIIsNotAvailableOnThisComputer);
            }
            return imageManagementService;
        }

        /// <summary>
        /// Pre-2008 R2 systems use root\virtualization and later servers root\virtualization\v2;
        /// the service object is looked up in that namespace and can be null when absent.
        /// </summary>
        private ManagementObject GetImagingManagementObject() {
            string virtualizationNameSpace = "root\\virtualization"; //Pre 2008 R2
            if (WindowsInfo.Instance.IsServerPost2008R2) {
                virtualizationNameSpace += "\\v2";
            }
            return Utility.GetServiceObject(new ManagementScope(virtualizationNameSpace), "Msvm_ImageManagementService");
        }

        /// <summary>
        /// Loads the XML and returns the text of the VALUE child of the first PROPERTY element
        /// whose NAME attribute equals propertyName, or null if there is none. Example:
        /// &lt;PROPERTY NAME="InUse"&gt;&lt;VALUE&gt;True&lt;/VALUE&gt;&lt;/PROPERTY&gt; with
        /// "InUse" gives "True". Malformed XML makes LoadXml throw XmlException.
        /// </summary>
        private string GetProperty(string xml, string propertyName) {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);

            string xpath = String.Format("//PROPERTY[@NAME = '{0}']/VALUE/child::text()", propertyName);
            XmlNode valueNode = doc.SelectSingleNode(xpath);
            if (valueNode != null) {
                return valueNode.Value;
            }
            else {
                return null;
            }
        }

        /// <summary>
        /// v1 path: asks GetVirtualHardDiskInfo for the whole info XML and picks one property from
        /// it. disableLogging silences only the log lines; failures still throw.
        /// </summary>
        private string APIGetVirtualHardDiskInfoProperty(string vhdPath, string propertyName, bool disableLogging) {
            if (WindowsInfo.Instance.IsServerPost2008R2) {
                // v2 returns a ManagementObject instead of XML as an out parameter
                throw new NotSupportedException("In v2 either use the GetVirtualHardDiskSettingData or GetVirtualHardDiskState methods");
            }
            if (!disableLogging) {
                EventLog.AlternateLog("MSAPI", String.Format("APIGetVirtualHardDiskInfoProperty '{0}', '{1}'", vhdPath, propertyName));
            }
            // The using blocks dispose the service, parameter and output objects even when an
            // exception leaves the method.
            using (ManagementObject imageManagementService = CreateImagingManagementObject()) {
                using (ManagementBaseObject inParams = imageManagementService.GetMethodParameters("GetVirtualHardDiskInfo")) {
                    inParams["Path"] = vhdPath;
                    using (ManagementBaseObject outParams = imageManagementService.InvokeMethod("GetVirtualHardDiskInfo", inParams, null)) {
                        ManagementObject jobObj;
                        string strErr;
                        uint result = Utility.GetInvokeResult(outParams, imageManagementService.Scope, out jobObj, out strErr);

                        // A null output counts as failure just like a nonzero code.
                        if (result != 0 || outParams == null) {
                            if (!disableLogging) {
                                EventLog.AlternateLog("MSAPI", String.Format("Failed to get vdisk info, error {0}, '{1}'", result, strErr));
                            }
                            throw new MSAPIException("Failed to get vdisk info", result, strErr);
                        }
                        else {
                            string xml = (string)outParams["Info"];
                            // A missing Info text yields null rather than an exception, the same
                            // result as an absent property.
                            if (xml == null) {
                                return null;
                            }
                            return GetProperty(xml, propertyName);
                        }
                    }
                }
            }
        }


        #region v2

        /// <summary>
        /// v2 counterpart of the method above: same flow, but the XML comes from the SettingData
        /// output of GetVirtualHardDiskSettingData.
        /// </summary>
        private string APIGetVirtualHardDiskSettingData(string vhdPath, string propertyName, bool disableLogging) {
            if (!WindowsInfo.Instance.IsServerPost2008R2) {
                // v1 uses GetVirtualHardDiskInfo which return an XML string instead of ManagementObject out parameter
                throw new NotSupportedException("In v1 either use the APIGetVirtualHardDiskInfoProperty method");
            }
            if (!disableLogging) {
                EventLog.AlternateLog("MSAPI", String.Format("APIGetVirtualHardDiskSettingData '{0}', '{1}'", vhdPath, propertyName));
            }
            using (ManagementObject imageManagementService = CreateImagingManagementObject()) {
                using (ManagementBaseObject inParams = imageManagementService.GetMethodParameters("GetVirtualHardDiskSettingData")) {
                    inParams["Path"] = vhdPath;
                    using (ManagementBaseObject outParams = imageManagementService.InvokeMethod("GetVirtualHardDiskSettingData", inParams, null)) {
                        ManagementObject jobObj;
                        string strErr;
                        uint result = Utility.GetInvokeResult(outParams, imageManagementService.Scope, out jobObj, out strErr);

                        if (result != 0 || outParams == null) {
                            if (!disableLogging) {
                                EventLog.AlternateLog("MSAPI", String.Format("Failed to get vdisk info, error {0}, '{1}'", result, strErr));
                            }
                            throw new MSAPIException("Failed to get vdisk info", result, strErr);
                        }
                        else {
                            string xml = ((string)outParams["SettingData"]);
					        if (xml == null) {
						        return null;
					        }
                            return GetProperty(xml, propertyName);
                        }
                    }
                }
            }
        }

        #endregion v2

        /// <summary>
        /// Reads MaxInternalSize through whichever query matches the OS and parses it as an
        /// unsigned number. Example: "10737418240" gives 10737418240. ulong.Parse throws
        /// FormatException for non-numeric text and OverflowException for values above
        /// ulong.MaxValue.
        /// </summary>
        public ulong APIGetVHDSize(string vhdPath) {
            string prop  = string.Empty;
            // MaxInternalSize is the size of the vhd, and is same as MaxPhysicalSize for fixed-size
            if (WindowsInfo.Instance.IsServerPost2008R2)
            {
                // v2 uses GetVirtualHardDiskSettingData
                prop = APIGetVirtualHardDiskSettingData(vhdPath, "MaxInternalSize", false);
            }
            else
            {
                // v1 uses GetVirtualHardDiskInfo
                prop = APIGetVirtualHardDiskInfoProperty(vhdPath, "MaxInternalSize", false);
            }

			// Null, empty or blank text means the query succeeded without reporting a size; it is
			// logged and raised rather than parsed.
			if (string.IsNullOrWhiteSpace(prop)) {
				EventLog.AlternateLog("MSAPI", string.Format("Unknown VHD size despite successfully completed API call - {0}", vhdPath));
				throw new Exception(string.Format("Unknown VHD size despite successfully completed API call - {0}", vhdPath));
			}

			return ulong.Parse(prop);
        }

        /// <summary>
        /// Cheap checks come first: XP and 2000 systems and an unset registry flag return false
        /// without a WMI query. Otherwise the answer is whether the service object exists, and that
        /// object is disposed straight away.
        /// </summary>
        public bool IsVhdApiAvailable {
            get {
                if (WindowsInfo.Instance.IsXP || WindowsInfo.Instance.Is2000) {
                    return false;
                }

                if (!AllowHyperVAPI) {
                    return false;
                }

                using (ManagementObject obj = GetImagingManagementObject()) {
                    return (obj != null);
                }
            }
        }

        /// <summary>
        /// forceIGNORED is not passed to WMI; the Unmount call only receives the path.
        /// </summary>
        public void APIUnmountVHD(string vhdToUnmount, bool forceIGNORED) {
			if (WindowsInfo.Instance.IsServerPost2008R2) {
                // v2 uses DetachVirtualHardDisk in the Msvm_MountedStorageImage WMI class
				throw new System.NotImplementedException("Implement v2 mount using the DetachVirtualHardDisk method of the Msvm_MountedStorageImage class");
			}

            EventLog.AlternateLog("MSAPI", String.Format("APIUnmountVHD for '{0}'", vhdToUnmount));
            using (ManagementObject imageManagementService = CreateImagingManagementObject()) {
                using (ManagementBaseObject inParams = imageManagementService.GetMethodParameters("Unmount")) {
                    inParams["Path"] = vhdToUnmount;
                    using (ManagementBaseObject outParams = imageManagementService.InvokeMethod("Unmount", inParams, null)) {
                        ManagementObject jobObj;
                        string strErr;
                        uint result = Utility.GetInvokeResult(outParams, imageManagementService.Scope, out jobObj, out strErr);

                        // The exception text is the ReturnCode name for the code, while the log
                        // line also carries strErr.
                        if (result != 0) {
                            EventLog.AlternateLog("MSAPI", String.Format("Failed to unmount, return code {0} = {1}, '{2}'", result, (ReturnCode)result, strErr));
                            throw new MSAPIException("Failed to unmount", result, "" + (ReturnCode)result);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// InUse counts as mounted only when its text equals "true" ignoring case; a missing
        /// property gives false. disableLogging applies to the lookup, and the InUse value line
        /// below is written either way.
        /// </summary>
        public bool APIIsMounted(string mountedVHD, bool disableLogging) {
            if (WindowsInfo.Instance.IsServerPost2008R2) {
                //v2 uses GetVirtualHardDiskState
                throw new NotImplementedException("Implement v2 InUse check using the GetVirtualHardDiskState method");
            }
            else {
                string inUseStatus = APIGetVirtualHardDiskInfoProperty(mountedVHD, "InUse", disableLogging);
                EventLog.AlternateLog("MSAPI.APIIsMounted", String.Format("InUse = '{0}'", inUseStatus));
                return inUseStatus != null && inUseStatus.ToLower() == "true";
            }
        }

        /// <summary>
        /// readOnlyIGNORED is not sent to WMI. Success needs both a zero code and a job object; the
        /// mounted disk is then located through VDS by VHD path, and if VDS finds none or throws
        /// NotSupportedException, through the disk related to the WMI job.
        /// </summary>
        public IDriveSpecifier APIMountVHD(string vhdToMount, bool readOnlyIGNORED) {
			if (WindowsInfo.Instance.IsServerPost2008R2) {
                //v2 uses AttachVirtualHardDisk
				throw new System.NotImplementedException("Implement v2 mount using AttachVirtualHardDisk with optional AssignDriveLetter and ReadOnly parameters");
			}

            EventLog.AlternateLog("MSAPI", String.Format("APIMountVHD for '{0}'", vhdToMount));
            using (ManagementObject imageManagementService = CreateImagingManagementObject()) {
                using (ManagementBaseObject inParams = imageManagementService.GetMethodParameters("Mount")) {
                    inParams["Path"] = vhdToMount;

                    using (ManagementBaseObject outParams = imageManagementService.InvokeMethod("Mount", inParams, null)) {

                        ManagementObject jobObj;
                        string strErr;
                        uint result = Utility.GetInvokeResult(outParams, imageManagementService.Scope, out jobObj, out strErr);
                        // A zero code without a job object skips this branch and ends in the
                        // MSAPIException below with result 0.
                        if (result == 0 && jobObj != null) {
                            try {
                                VDSVDisk mountedVDisk = new VDS().FindVDiskByVHD(vhdToMount);
                                if (mountedVDisk != null) {
                                    return mountedVDisk;
                                }
                            }
                            catch (NotSupportedException) {
                            }

                            return Utility.GetRelatedVDSDiskForJob(imageManagementService.Scope, jobObj);
                        }
                        // Failed is the WMI generic failure code. Within it, the English and German
                        // format-version messages are the only ones mapped to NonNTFSVHDException;
                        // any other text falls through to MSAPIException.
                        if (result == (uint)ReturnCode.Failed) {
                            if (strErr.Contains("The version does not support this version of the file format") || strErr.Contains("diese Version des Dateiformats nicht")) {
                                string msg = lsUnsupportedVhdOrFileSystem;
                                EventLog.AlternateLog("MSAPI", msg);
                                throw new NonNTFSVHDException(msg);
                            }
                        }
                        EventLog.AlternateLog("MSAPI", String.Format("Failed to mount, error {0}, '{1}'", result, strErr));
                        throw new MSAPIException("Failed to mount", result, strErr);
                    }
                }
            }
        }

        /// <summary>
        /// Never returns false: a failed validation is logged and thrown as MSAPIException, so true
        /// only means the call succeeded.
        /// </summary>
        public bool APIValidateVHD(string vhdToMount) {
            EventLog.AlternateLog("MSAPI", String.Format("APIValidateVHD for '{0}'", vhdToMount));

            using (ManagementObject imageManagementService = CreateImagingManagementObject()) {
                using (ManagementBaseObject inParams = imageManagementService.GetMethodParameters("ValidateVirtualHardDisk")) {
                    inParams["Path"] = vhdToMount;
                    using (ManagementBaseObject outParams = imageManagementService.InvokeMethod("ValidateVirtualHardDisk", inParams, null)) {
                        ManagementObject jobObj;
                        string strErr;
                        uint result = Utility.GetInvokeResult(outParams, imageManagementService.Scope, out jobObj, out strErr);
                        if (result != 0) {
                            EventLog.AlternateLog("MSAPI", String.Format("Failed to verify, error {0}, '{1}'", result, strErr));
                            throw new MSAPIException("Failed to verify", result, strErr);
                        }
                        else {
                            return (result == 0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets parentPath as the parent of childPath; force is passed to WMI unchanged.
        /// </summary>
        public void APIReconnectVHD(string childPath, string parentPath, bool force) {
			if (WindowsInfo.Instance.IsServerPost2008R2) {
                //v2 uses SetVirtualHardDiskSettingData or SetParentVirtualHardDisk.
				throw new System.NotImplementedException("Implement v2 \"reconnect\" either via setting ParentPath using SetVirtualHardDiskSettingData or using the SetParentVirtualHardDisk method (which one??)");
			}

            EventLog.AlternateLog("MSAPI", String.Format("APIReconnectVHD for '{0}' to {1} (force={2})", childPath, parentPath, force));

            using (ManagementObject imageManagementService = CreateImagingManagementObject()) {
                using (ManagementBaseObject inParams = imageManagementService.GetMethodParameters("ReconnectParentVirtualHardDisk")) {

                    inParams["ParentPath"] = parentPath;
                    inParams["ChildPath"] = childPath;
                    inParams["Force"] = force;

                    using (ManagementBaseObject outParams = imageManagementService.InvokeMethod("ReconnectParentVirtualHardDisk", inParams, null)) {

                        ManagementObject jobObj;
                        string strErr;
                        uint result = Utility.GetInvokeResult(outParams, imageManagementService.Scope, out jobObj, out strErr);
                        if (result != 0) {
                            EventLog.AlternateLog("MSAPI", String.Format("Failed to reconnect, error {0}, '{1}'", result, strErr));
                            throw new MSAPIException("Failed to reconnect", result, strErr);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Merges the disk at sourcePath into destinationPath. Only the request is logged; a
        /// failure is thrown without its own log line.
        /// </summary>
        public void APIMergeVHD(string sourcePath, string destinationPath) {
            EventLog.AlternateLog("MSAPI", String.Format("APIMergeVHD src='{0}', dest='{1}'", sourcePath, destinationPath));

            using (ManagementObject imageManagementService = CreateImagingManagementObject()) {
                using (ManagementBaseObject inParams = imageManagementService.GetMethodParameters("MergeVirtualHardDisk")) {
                    inParams["DestinationPath"] = destinationPath;
                    inParams["SourcePath"] = sourcePath;
                    using (ManagementBaseObject outParams = imageManagementService.InvokeMethod("MergeVirtualHardDisk", inParams, null)) {
                        ManagementObject jobObj;
                        string strErr;
                        uint result = Utility.GetInvokeResult(outParams, imageManagementService.Scope, out jobObj, out strErr);
                        if (result != 0) {
                            throw new MSAPIException("Failed to merge", result, strErr);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the ParentPath property from the v1 info XML; the result is null when the XML has
        /// no such value.
        /// </summary>
        public string APIGetParentVHD(string childPath) {
			if (WindowsInfo.Instance.IsServerPost2008R2) {
                //v2 uses GetVirtualHardDiskSettingData
				throw new System.NotImplementedException("Implement v2 by fetching ParentPath via the GetVirtualHardDiskSettingData method");
			}

            EventLog.AlternateLog("MSAPI", String.Format("APIGetParentVHD '{0}'", childPath));
            return APIGetVirtualHardDiskInfoProperty(childPath, "ParentPath", false);
        }

        /// <summary>
        /// Creates a differencing disk at childVhd whose parent is parentVhd.
        /// </summary>
        public void APICreateDifferencingVHD(string childVhd, string parentVhd) {
			if (WindowsInfo.Instance.IsServerPost2008R2) {
                //v2 uses CreateVirtualHardDisk
				throw new System.NotImplementedException("Implement v2 using the CreateVirtualHardDisk method");
			}

            EventLog.AlternateLog("MSAPI", String.Format("APICreateDifferencingVHD at '{0}' on '{1}'", childVhd, parentVhd));

            using (ManagementObject imageManagementService = CreateImagingManagementObject()) {
                using (ManagementBaseObject inParams = imageManagementService.GetMethodParameters("CreateDifferencingVirtualHardDisk")) {
                    inParams["Path"] = childVhd;
                    inParams["ParentPath"] = parentVhd;
                    using (ManagementBaseObject outParams = imageManagementService.InvokeMethod("CreateDifferencingVirtualHardDisk", inParams, null)) {
                        ManagementObject jobObj;
                        string strErr;
                        uint result = Utility.GetInvokeResult(outParams, imageManagementService.Scope, out jobObj, out strErr);
                        if (result != 0) {
                            EventLog.AlternateLog("MSAPI", String.Format("Failed to create difference, error {0}, '{1}'", result, strErr));
                            throw new MSAPIException("Failed to create difference", result, strErr);
                        }
                    }
                }
            }
        }

        public void APICreateFixedVHD(string filePath, ulong vhdSize) {
			if (WindowsInfo.Instance.IsServerPost2008R2) {
                //v2 uses CreateVirtualHardDisk
				throw new System.NotImplementedException("Implement v2 using the CreateVirtualHardDisk method");
			}

            string methodName = "CreateFixedVirtualHardDisk";
            // The size passes through RoundUpToBlockSize with BlockSize512 before use, so the log
            // line and the WMI request both carry the rounded value, not the one the caller
            // passed.
            vhdSize = StorageInfo.RoundUpToBlockSize(vhdSize, StorageInfo.BlockSize512);

            EventLog.AlternateLog("MSAPI", String.Format("APICreateFixedVHD('{0}', '{1}'", filePath, vhdSize));

            using (ManagementObject imageManagementService = CreateImagingManagementObject()) {
                using (ManagementBaseObject inParams = imageManagementService.GetMethodParameters(methodName)) {
                    inParams["Path"] = filePath;
                    inParams["MaxInternalSize"] = vhdSize;
                    using (ManagementBaseObject outParams = imageManagementService.InvokeMethod(methodName, inParams, null)) {
                        ManagementObject jobObj;
                        string strErr;
                        uint result = Utility.GetInvokeResult(outParams, imageManagementService.Scope, out jobObj, out strErr);
                        if (result != 0) {
                            EventLog.AlternateLog("MSAPI", String.Format("Failed to create VHD, error {0}, '{1}'", result, strErr));
                            throw new MSAPIException("Failed to create fixed disk", result, strErr);
                        }
                    }
                }
            }
        }

        public void APICreateDynamicVHD(string filePath, ulong vhdSize) {
			if (WindowsInfo.Instance.IsServerPost2008R2) {
                //v2 uses CreateVirtualHardDisk
				throw new System.NotImplementedException("Implement v2 using the CreateVirtualHardDisk method");
			}

            string methodName = "CreateDynamicVirtualHardDisk";
            // Same rounding as the fixed-size creator, so both creators request the same size for
            // the same input.
            vhdSize = StorageInfo.RoundUpToBlockSize(vhdSize, StorageInfo.BlockSize512);

            EventLog.AlternateLog("MSAPI", String.Format("APICreateDynamicVHD('{0}', '{1}'", filePath, vhdSize));

            using (ManagementObject imageManagementService = CreateImagingManagementObject()) {
                using (ManagementBaseObject inParams = imageManagementService.GetMethodParameters(methodName)) {
                    inParams["Path"] = filePath;
                    inParams["MaxInternalSize"] = vhdSize;
                    using (ManagementBaseObject outParams = imageManagementService.InvokeMethod(methodName, inParams, null)) {
                        ManagementObject jobObj;
                        string strErr;
                        uint result = Utility.GetInvokeResult(outParams, imageManagementService.Scope, out jobObj, out strErr);
                        if (result != 0) {
                            EventLog.AlternateLog("MSAPI", String.Format("Failed to create Dynamic VHD, error {0}, '{1}'", result, strErr));
                            throw new MSAPIException("Failed to create dynamic disk", result, strErr);
                        }
                    }
                }
            }
        }

        #endregion
    }
}
