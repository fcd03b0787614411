/*
 * Base for mountables that attach a virtual disk through an API. It keeps the source VHD, an
 * optional differencing child, the exposed path and the mount flags as persisted setting fields.
 * MountedVhd picks which of the two disks is the one attached, based on the differencing flag.
 * DeleteTemporaryFiles removes the hard link and the differencing disk, clears both fields and
 * raises OnDataChanged if either was set. GetMountableVolumes wraps an attached disk's volumes as
 * partitions, and MountOnStatusMismatch remounts using the stored read-only and no-partition
 * flags.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.IO;
using WelmeVio.Logging;
using WelmeVio.Win32;
using WelmeVio.IO;
using WelmeVio.Settings;
using WelmeVio.Traverser;


namespace MountToolLib.Providers.Mountable
{
	[ClassSettingAttribute(ClassSectionType.ClassStaticSection)]
	[Serializable()]
	public abstract class APIMountable : BaseMountable
	{
		[Setting]
		protected bool mountViaDifferencingVhd;
        [Setting]
		protected string vhd;
        [Setting]
        protected string differencingVhd;
        [Setting]
        protected string exposedPath;
        [Setting]
        protected bool mountedReadOnly;
        [Setting]
		protected bool mountedAllowingNoPartitions;
        /// <summary>
        /// Path of a hard link to an .avhd file; DeleteTemporaryFiles deletes the file and resets
        /// this field to null.
        /// </summary>
        [Setting]
		protected string hardLinkToAvhd;

		public abstract void CreateDifferencing(string child, string parent);
		public abstract ulong GetVHDSize(string vhdPath);

        public virtual string SourcePath
        {
            get { return this.vhd; }
            set { this.vhd = value; }
        }
        
        public virtual bool MountViaDifferencingVhd
		{
		    get { return this.mountViaDifferencingVhd; }
		    set { this.mountViaDifferencingVhd = value; }
		}
		/// <summary>
		/// Returns differencingVhd when MountViaDifferencingVhd is true, and vhd otherwise. The
		/// choice goes through the virtual property, so an override of MountViaDifferencingVhd also
		/// changes which disk is reported.
		/// </summary>
		public virtual string MountedVhd 
		{get{if(!this.MountViaDifferencingVhd){return this.vhd;}return this.differencingVhd;}}

        public virtual string ExposedPath
        {
            get { return this.exposedPath; }
            set { this.exposedPath = value; }
        }

	    protected APIMountable() : base()
		{}

        public APIMountable(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }

		/// <summary>
		/// Each field is cleared whether or not its delete succeeds, so a failed delete is only
		/// logged and is not retried from that field. OnDataChanged runs at most once, and only
		/// when at least one of the two fields was non-empty.
		/// </summary>
		protected void DeleteTemporaryFiles()
		{
            bool changes = false;

            if ( !string.IsNullOrEmpty( this.hardLinkToAvhd ))
            {
                EventLog.AlternateLog( "APIMountable.DeleteTemporaryFiles", string.Format( "Going to delete '{0}'", hardLinkToAvhd ));
                try
                {
                    if ( File.Exists( this.hardLinkToAvhd ))
                    {
                        File.Delete( this.hardLinkToAvhd );
                    }
                }
                catch ( Exception e )
                {
                    EventLog.AlternateLog( "APIMountable.DeleteTemporaryFiles", e.ToString());
                }
                
                // Reset after the try block, so the field is cleared even when File.Delete threw.
                this.hardLinkToAvhd = null;
                changes = true;
            }

            if ( !string.IsNullOrEmpty( this.differencingVhd ))
            {
                EventLog.AlternateLog( "APIMountable.DeleteTemporaryFiles", string.Format( "Going to delete '{0}'", differencingVhd ));
                try
                {
                    if ( File.Exists( this.differencingVhd ))
                    {
                        File.Delete( this.differencingVhd );
                    }
                }
                catch ( Exception e )
                {
                    EventLog.AlternateLog( "APIMountable.DeleteTemporaryFiles", e.ToString());
                }
                
                this.differencingVhd = null;
                changes = true;
            }

            if ( changes )
            {
                this.OnDataChanged();
            }
        }
        
        /// <summary>
        /// Collects the volumes of the disk identified by info.DeviceNumber. The callback throws
        /// UnsupportedDynamicVolumeInVhdException for any dynamic partition it is given. A disk
        /// with no volumes throws UnsupportedFormatException, so a returned array is never empty.
        /// </summary>
        public static IMountablePartition[] GetMountableVolumes(IVHDMountableInfo info )
		{            
            List<DiskPartition> partitions; //unused, just a holder
            List<DiskVolume> volumes;
            DiskVolume.FindMountedVolumes(info.DeviceNumber, out partitions, out volumes, 
                partition => {
                    if (partition.IsDynamic)
                        throw new UnsupportedDynamicVolumeInVhdException();
                }
                );
            if (volumes.Count == 0)
            {
                throw new UnsupportedFormatException();
            }

            return volumes.ConvertAll(volume => new MountableVolume(volume)).ToArray();
        }

		/// <summary>
		/// Clears the mounted state first, then mounts again with the mountedReadOnly and
		/// mountedAllowingNoPartitions values held in settings.
		/// </summary>
		protected override void MountOnStatusMismatch() 
		{
			this.ClearIsMounted();
			this.Mount(this.mountedReadOnly, this.mountedAllowingNoPartitions);
		}
	}
}
