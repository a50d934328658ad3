using System;
using System.Reflection;
using DordetiaCommon;
using Dordetia.Common;
using Dordetia.DB;

namespace RensaRex
{
    /// <summary>
    /// 処理種別3番情報取得のプロセッサです(オーバーレイアイコン・コピーフック用)
    /// </summary>
    public class InfoProcessor : DordetiaProcessorBase
    {
        /// <summary>
        /// プロセッサメソッド
        /// </summary>
        public override void Process()
        {
            try
            {
                InfoRequestMessage requestMessage = new InfoRequestMessage();
                requestMessage.Header = requestHeader;
                requestMessage.Read(Data);

                var account = DataHelper.GetAccountByGUID(requestMessage.Header.Guid.ToString());
                if (account == null)
                {
                    new InfoResponseMessage().DisposeMemory(requestHeader.MemoryName);
                    return;
                }

                // パスごとに、オブジェクト管理DBの状態から属性・サイズ・更新日時を返す
                InfoResponseMessage responseMessage = new InfoResponseMessage();
                foreach (var path in requestMessage.PathList)
                {
                    InfoResponseParameter param = new InfoResponseParameter();
                    param.Path = path;
                    var vwobj = DataHelper.GetVWObjectByPathUpper(account.GUID, path);
                    if (vwobj == null || vwobj.ClntDelFlg == (int)FlgType.ON)
                    {
                        // 管理DBに無い(未登録)
                        param.Attribute = AttributeType.NoMetaData;
                    }
                    else
                    {
                        if (vwobj.AutoFlg == (int)FlgType.ON) param.Attribute |= AttributeType.Auto;
                        if (vwobj.ClntLockFlg != (int)DordetiaLockStatus.Unlocked) param.Attribute |= AttributeType.Lock;
                        if (vwobj.ProcFlg != (int)FlgType.OFF) param.Attribute |= AttributeType.Processing;
                        if (vwobj.ConflictFlg == (int)FlgType.ON) param.Attribute |= AttributeType.Conflict;
                        if (vwobj.Type == (int)DordetiaObjectType.CABINET) param.Attribute |= AttributeType.Cabinet;
                        if (vwobj.DownloadFlg == (int)FlgType.ON) param.Attribute |= AttributeType.Downloaded;
                        // 書込み権限が無ければ読み取り専用(未設定は書込み可)
                        if (vwobj.CanWrite != null && vwobj.CanWrite != 1) param.Attribute |= AttributeType.ReadOnly;
                        param.FileSize = vwobj.SvrSize ?? 0;
                        param.LastModified = Utils.DateTimeOf(vwobj.SvrLastModifyDate);
                    }
                    responseMessage.Parameters.Add(param);
                }
                responseMessage.Write(requestMessage.Header.MemoryName);
            }
            catch (Exception ex)
            {
                Log.WriteException(MethodBase.GetCurrentMethod(), ex);
                new InfoResponseMessage().DisposeMemory(requestHeader.MemoryName);
            }
        }
    }
}
