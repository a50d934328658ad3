/*
 * Builds a per-instance map from lowercased local directory paths to the network share names that
 * publish them, using one Windows NetShareEnum call in the constructor. All later operations work
 * from that map: IsNetShared and GetNetShare read it, and DeleteNetShare calls NetShareDel for
 * each name stored under a directory. The map is never refreshed, so changes made after
 * construction are not reflected, including deletions made through this class.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Dordetia.Common
{
    /// <example>
    ///   List&lt;string&gt; shares = new NetShare().GetNetShare("c:/");
    /// </example>
    public class NetShare
    {
        /// <summary>
        /// Keys are the paths exactly as NetShareEnum reports them, lowercased. Callers must pass
        /// the same path form, because lookups only lowercase and do not normalize separators or
        /// trailing slashes.
        /// </summary>
        private IDictionary<string, IList<string>> shares =
    new Dictionary<string, IList<string>>();

        /// <summary>
        /// Passed as the preferred length so that NetShareEnum allocates a buffer big enough to
        /// return every share in one call.
        /// </summary>
        private const uint MAX_PREFERRED_LENGTH = 0xFFFFFFFF;

        public const int NERR_Success = 0;
        public const int NERR_NetNameNotFound = 2310;
        public const int ERROR_ACCESS_DENIED = 5;
        public const int ERROR_INVALID_PARAMETER = 87;

        [DllImport("Netapi32.dll", SetLastError = true)]
        static extern int NetApiBufferFree(IntPtr Buffer);

        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetShareEnum(
             System.Text.StringBuilder ServerName,
             int level,
             ref IntPtr bufPtr,
             uint prefmaxlen,
             ref int entriesread,
             ref int totalentries,
             ref int resume_handle
             );



        // Define the SHARE_INFO_2 Structure.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHARE_INFO_2
        {
            /// <summary>
            /// Field order and types mirror the native level-2 share record. Marshal.SizeOf of this
            /// struct is the step used to walk the enumeration buffer, so fields must not be
            /// reordered or added.
            /// </summary>
            public string netname;
            public uint type;
            public string remark;
            public uint permission;
            public uint maxUses;
            public uint currentUses;
            public string path;
            public string password;
            public SHARE_INFO_2(string sharename, uint sharetype, string remark,
                uint permission, uint maxUses, uint currentUses, string path, string password)
            {
                this.netname = sharename;
                this.type = sharetype;
                this.remark = remark;
                              this.permission = permission;
                this.maxUses = maxUses;
                this.currentUses = currentUses;
                this.path = path;
                this.password = password;
            }
            public override string ToString()
            {
                return this.netname;
            }

        }

        //netapi32.dllの NetShareDel 関数をインポート
        [DllImport("netapi32.dll", SetLastError = true)]
        public static extern uint NetShareDel([MarshalAs(UnmanagedType.LPWStr)]string strServer,
            [MarshalAs(UnmanagedType.LPWStr)]string strNetName, int reserved);

        //Windows NT Server、あるいは Windows NT のワークステーション上の、指定されたローカル ディレクトリ名の共有のエントリを削除
        [DllImport("netapi32.dll", SetLastError = true)]
        private static extern uint NetShareCheck(
            [MarshalAs(UnmanagedType.LPWStr)] string servername,
            [MarshalAs(UnmanagedType.LPWStr)] string device,
            out SHARE_TYPE type);

        private enum NetError : uint
        {
            NERR_Success = 0,
            NERR_BASE = 2100,
            /// <summary>
            /// With NERR_BASE at 2100, these work out to 2116, 2118 and 2123.
            /// </summary>
            NERR_UnknownDevDir = (NERR_BASE + 16),
            NERR_DuplicateShare = (NERR_BASE + 18),
            NERR_BufTooSmall = (NERR_BASE + 23),
        }
        private enum SHARE_TYPE : uint
        {
            STYPE_DISKTREE = 0,
            STYPE_PRINTQ = 1,
            STYPE_DEVICE = 2,
            STYPE_IPC = 3,
            STYPE_SPECIAL = 0x80000000,
        }

        /// <param name="directory">対象ディレクトリ</param>
        /// <returns>共有設定が削除された場合は true, 失敗した場合は false</returns>
        public bool DeleteNetShare(string directory)
        {
            bool ret = true;
            // Returns true when nothing is stored under the directory. A non-zero result for any
            // share name makes the whole call return false, but the loop still tries the remaining
            // names.
            if (this.shares.ContainsKey(directory.ToLower()))
            {
                foreach (string s in this.shares[directory.ToLower()])
                {
                    //引数の s で指定されたディレクトリの共有を削除
                    if (NetShare.NetShareDel(null, s, 0) != 0)
                    {
                        ret = false;
                    }
                }
            }
            return ret;
        }

        /// <param name="directory">対象ディレクトリ</param>
        /// <returns>リモート共有名のリスト、共有されていない場合は空</returns>
        public List<string> GetNetShare(string directory)
        {
            if (this.shares.ContainsKey(directory.ToLower()))
            {
                IList<string> list = this.shares[directory.ToLower()];
                // Copies the stored list so callers cannot change the cached map through the
                // result.
                List<string> ret = new List<string>();
                foreach (string item in list)
                {
                    ret.Add(item);
                }
                return ret;
            }
            else
            {
                return new List<string>();
            }
        }

        public NetShare()
        {
            int EntriesRead = 0;
            int TotalEntries = 0;
            int Resume = 0;
            int SHARE_INFO_2Size = Marshal.SizeOf(typeof(SHARE_INFO_2));

            IntPtr buf_ptr = IntPtr.Zero;
            // A null ServerName targets the local computer and level 2 selects SHARE_INFO_2
            // records. Any result other than success throws IOException, so a NetShare cannot be
            // built without share data.
            if (NetError.NERR_Success == (NetError)NetShareEnum(null, 2, ref buf_ptr, NetShare.MAX_PREFERRED_LENGTH, ref EntriesRead, ref TotalEntries, ref Resume))
            {
                IntPtr tmp_buf_ptr = buf_ptr;

                // Each record is copied out of the native buffer and the pointer moves forward by
                // one struct size; several share names for the same folder build up in one list.
                for (int i = 0; i < EntriesRead; i++)
                {
                    SHARE_INFO_2 shareInfo2 = (SHARE_INFO_2)Marshal.PtrToStructure(tmp_buf_ptr, typeof(SHARE_INFO_2));

                    tmp_buf_ptr = new IntPtr(tmp_buf_ptr.ToInt64() + SHARE_INFO_2Size);

                    string dir = shareInfo2.path.ToLower();
                    IList<string> shareNames = null;
                    if (this.shares.ContainsKey(dir))
                    {
                        shareNames = this.shares[dir];
                    }
                    else
                    {
                        shareNames = new List<string>();
                        this.shares.Add(dir, shareNames);
                    }
                    shareNames.Add(shareInfo2.netname);
                }

                // The buffer is freed only after every record has been marshaled into managed
                // strings.
                NetShare.NetApiBufferFree(buf_ptr);
            }
            else
            {
                throw new System.IO.IOException("共有情報の取得に失敗しました。");
            }

        }

        /// <summary>
        /// 指定したディレクトリの共有があるかどうかを調べる
        /// </summary>
        /// <param name="directory">ディレクトリ名</param>
        /// <returns>true:共有あり, false:共有なし</returns>
        public bool IsNetShared(string directory)
        {
            return this.shares.ContainsKey(directory.ToLower());
        }
    }
}
