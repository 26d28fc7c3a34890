/*
 * Pairs a merge action with the array record it applies to, for both JalnevelArray and
 * JalnevelAcbArray. Each pair also carries the unassigned devices or Acbs that go with it.
 */
using System;
using Jalnevel.InstallerToolkit.Models;

namespace Jalnevel.InstallerToolkit
{
	public class ArraySyncMerge
	{
		public ArraySyncMerge()
		{

		}
		public SyncMergeAction Action { get; set; }
		public int ArrayId { get; set; }
		public JalnevelArray Array { get; set; }
		public EnlightenUnassignedDevices unassignedDevices { get; set; }
	}

	public class AcbArraySyncMerge
	{
		public AcbArraySyncMerge()
		{

		}
		public AcbSyncMergeAction action { get; set; }
		public int enlightenArrayId { get; set; }
		public JalnevelAcbArray acbArray { get; set; }
		public EnlightenUnassignedAcbs unassignedAcbs { get; set; }
	}

}
