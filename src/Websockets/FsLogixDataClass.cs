/*
 * Holds one profile-disk reading: a status code, path, volume, first-logon value, free space and
 * capacity, plus a used-space percentage computed from the last two.
 */
using System;

namespace Websockets
{
    public class FsLogixDataClass
    {
        public FsLogixStatus Status { get; set; }

        public string ProfilePath { get; set; }

        public string Volume { get; set; }

        public int FirstLogon { get; set; }

        public ulong FreeSpace { get; set; }
        
        public ulong Capacity { get; set; }

        /// <summary>
        /// The ulong arithmetic truncates before the float conversion, so capacity 1000 and free
        /// 333 give 667*100/1000 = 66, not 66.7. A capacity of zero returns 1 instead of dividing
        /// by zero.
        /// </summary>
        public float Usage => Capacity == 0 ? 1 : (Capacity - FreeSpace) * 100 / Capacity;

        /// <summary>
        /// Stays at DateTime.MinValue until a caller sets a time.
        /// </summary>
        public DateTime TimeStamp { get; set; } = DateTime.MinValue;
    }

    public enum FsLogixStatus
    {
        Ok,
        Error,
        ErrorVirtDll,
        ErrorGetUser,
        ErrorHandleOdfc,
        ErrorSecurity,
        ErrorVhdPath,
        ErrorCreateDir,
        ErrorImpersonation,
        ErrorCreateVhd,
        ErrorCloseHandle,
        ErrorOpenVhd,
        ErrorAttachVhd,
        ErrorGetPhysicalPath,
        ErrorOpenDevice,
        ErrorInitDisk,
        ErrorGetVolGuid,
        ErrorFormatVol,
        ErrorGetProfileDir,
        ErrorSetMountPoint,
        ErrorRegImport,
        ErrorChkGrpMembership,
        ErrorHandleProfile,
        ErrorProfileSubfolderRedirection,
        ErrorCreateEvent,
        ErrorPerSessionVhd,
        ErrorDetachVhd,
        ErrorFindVhd,
        ErrorNoSessionConfig,
        /// <summary>
        /// Ok through ErrorNoSessionConfig run from 0 to 28, and these three statuses are set apart
        /// at 100, 200 and 300.
        /// </summary>
        StatusWaitingForProfileDirSet = 100,
        StatusInProgress = 200,
        StatusAlreadyAttached = 300
    }
}
