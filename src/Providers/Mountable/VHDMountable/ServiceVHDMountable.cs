/*
 * Decorates a VHD mountable by forwarding every creation, mount, differencing and information
 * member to the inner object held by the base class, which is cast to IVHDMountableCreator on each
 * access. Two members add behavior of their own. Volume lists come back with each partition
 * wrapped in a ServiceMountablePartition tied to this task's id. KeepDifferencing is kept locally
 * as well as pushed down to the inner object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelmeVio.Settings;
using WelmeVio.Logging;
using System.Runtime.Serialization;

namespace MountToolLib.Providers.Mountable.VHDMountable
{
	[Serializable]
	[ClassSettingAttribute(ClassSectionType.Providers)]
	public class ServiceVHDMountable
		: ServiceMountableBase, IVHDMountableCreator
	{
		#region Local Variables
		/// <summary>
		/// True if after mount, while unmounting, we need to keep the results of differencing.
		/// </summary>
		[SettingAttribute()]
		private bool keepDifferencing;
		#endregion Local Variables

		#region Constructor
		public ServiceVHDMountable(Guid taskId, IVHDMountableCreator inner)
			: base(taskId, inner)
		{
		}
		public ServiceVHDMountable(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
		#endregion Constructor

		#region IVHDMountableCreator Members

		/// <summary>
		/// The cast uses as on every read, so if the object held by the base class does not
		/// implement IVHDMountableCreator, this returns null and each forwarding member below
		/// throws NullReferenceException.
		/// </summary>
		protected IVHDMountableCreator Inner
		{
			get { return inner as IVHDMountableCreator; }
		}

		public bool IsMergeSupported
		{
			get { return Inner.IsMergeSupported; }
		}

		public bool IsAssignRequired
		{
			get { return Inner.IsAssignRequired; }
		}

		public void CreateFixedVHD(string filePath, ulong vhdSize)
		{
			Inner.CreateFixedVHD(filePath, vhdSize);
		}

		public void CreateDynamicVHD(string filePath, ulong vhdSize)
		{
			Inner.CreateDynamicVHD(filePath, vhdSize);
		}

		public uint MountSpecificVHD(string vhdFilePath, bool ro)
		{
			return Inner.MountSpecificVHD(vhdFilePath, ro);
		}

		public void UnmountSpecificVHD(string vhdFilePath, bool force)
		{
			Inner.UnmountSpecificVHD(vhdFilePath, force);
		}

		#endregion

		#region IVHDMountableInfo Members

		public string DriveDeviceID
		{
			get { return Inner.DriveDeviceID; }
		}

		public string MountedVhd
		{
			get { return Inner.MountedVhd; }
		}

		public uint DeviceNumber
		{
			get { return Inner.DeviceNumber; }
		}

		public uint VHDPartitions
		{
			get { return Inner.VHDPartitions; }
		}

		public string SourcePath
		{
			get { return Inner.SourcePath; }
			set { Inner.SourcePath = value; }
		}

		#endregion

		#region IVHDMountable Members

		/// <summary>
		/// The inner object is asked afresh on each call and new wrappers are built every time; for
		/// example, three inner partitions yield three ServiceMountablePartition objects, all
		/// carrying this instance's taskId.
		/// </summary>
		public IMountablePartition[] GetMountableVolumes()
		{
			return new List<IMountablePartition>(Inner.GetMountableVolumes()).ConvertAll<IMountablePartition>(
				delegate(IMountablePartition inner)
				{
					return new ServiceMountablePartition(taskId, inner);
				}
			).ToArray();
		}

		public bool MountViaDifferencingVhd
		{
			get { return Inner.MountViaDifferencingVhd; }
			set { Inner.MountViaDifferencingVhd = value; }
		}

		public void Merge(string source, string dest)
		{
			Inner.Merge(source, dest);
		}

		public void Reconnect(string child, string parent)
		{
			Inner.Reconnect(child, parent);
		}

		public string GetParent(string child)
		{
			return Inner.GetParent(child);
		}

		public void CreateDifferencing(string child, string parent)
		{
			Inner.CreateDifferencing(child, parent);
		}

		public bool IsApiAvailable
		{
			get { return Inner.IsApiAvailable; }
		}

		public ulong GetVHDSize(string vhd)
		{
			return Inner.GetVHDSize(vhd);
		}

		/// <summary>
		/// The getter returns the local field, not the inner value, so the two can differ; when the
		/// inner object is not an IVHDMountable, setting the value only changes this object.
		/// </summary>
		public bool KeepDifferencing
		{
			get { return keepDifferencing; }
			set
			{
				keepDifferencing = value;
				if (inner is IVHDMountable)
				{
					((IVHDMountable)inner).KeepDifferencing = KeepDifferencing;
				}
			}
		}

		#endregion

	}
}
