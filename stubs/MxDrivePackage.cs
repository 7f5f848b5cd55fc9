// Stand-in for the tray program's drive package: the disks of this machine, read from /sys/block,
// with the mount points of /proc/mounts.
namespace MxDrivePackage
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;

	public interface IPartition
	{
		/// <summary>
		/// Where the partition is mounted, or null when it is not.
		/// </summary>
		string MountPoint { get; }
	}

	public interface IHarddisk
	{
		int PhysicalDeviceIndex { get; }

		IEnumerable<IPartition> Partitions { get; }
	}

	/// <summary>
	/// A snapshot of the physical disks: the entries of /sys/block with a device link, in name
	/// order, numbered from 0.
	/// </summary>
	public class MxDriveBackup : IDisposable
	{
		public IEnumerable<IHarddisk> Harddisks
		{
			get
			{
				string[][] mounts = File.ReadAllLines("/proc/mounts").Select(line => line.Split(' ')).ToArray();
				string[] disks = Directory.GetFileSystemEntries("/sys/block")
					.Where(disk => Directory.Exists(Path.Combine(disk, "device")))
					.OrderBy(disk => disk, StringComparer.Ordinal)
					.ToArray();

				for (int index = 0; index < disks.Length; index++)
				{
					// A disk without partitions is itself the one partition.
					string[] partitions = Directory.GetDirectories(disks[index])
						.Where(partition => File.Exists(Path.Combine(partition, "partition")))
						.OrderBy(partition => partition, StringComparer.Ordinal)
						.DefaultIfEmpty(disks[index])
						.ToArray();
					yield return new Harddisk(index, partitions.Select(partition => new Partition(
						mounts.Where(mount => mount[0] == "/dev/" + Path.GetFileName(partition)).Select(mount => mount[1]).FirstOrDefault())).ToArray());
				}
			}
		}

		public void Dispose()
		{
		}

		private class Harddisk : IHarddisk
		{
			public Harddisk(int index, IEnumerable<IPartition> partitions)
			{
				this.PhysicalDeviceIndex = index;
				this.Partitions = partitions;
			}

			public int PhysicalDeviceIndex { get; }

			public IEnumerable<IPartition> Partitions { get; }
		}

		private class Partition : IPartition
		{
			public Partition(string mountPoint)
			{
				this.MountPoint = mountPoint;
			}

			public string MountPoint { get; }
		}
	}
}
