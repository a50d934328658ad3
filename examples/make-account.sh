#!/usr/bin/env bash
# 手動で試すための準備: 本体クライアントに登録済みのアカウントを 1 件、このマシンに作る。
#   Mono のレジストリ (HKLM software\IXLARIO CORPORATION\RensaRexClient) の AccountNumber と Account0000n、
#   <ProgramData>\IXLARIO CORPORATION\RensaRexClient\<GUID>_account.db (002 の account.sql から) と空の <GUID>_object.db、
#   キャビネットフォルダと desktop.ini。サーバーの URL はクラウドのスタンドイン (127.0.0.1) に向ける。
# 使い方: MONO_REGISTRY_PATH=<dir> examples/make-account.sh <ID> <password> <cabinet folder> [port]
set -e
id=$1; password=$2; cabinet=$3; port=${4:-8080}
[ -n "$id" ] && [ -n "$password" ] && [ -n "$cabinet" ] || { echo "usage: $0 ID PASSWORD CABINET [PORT]" >&2; exit 2; }
root=$(cd "$(dirname "$0")/.." && pwd)
reg=${MONO_REGISTRY_PATH:-/etc/mono/registry}
key="$reg/LocalMachine/software/ixlario corporation/rensarexclient"
# Mono 上の CommonApplicationData は /usr/share
data="/usr/share/IXLARIO CORPORATION"
mkdir -p "$key" "$data/RensaRexClient"
sid=$(id -un)
guid=$(cat /proc/sys/kernel/random/uuid)
n=1
if [ -f "$key/values.xml" ]; then
  # Mono が書き直した values.xml は name= と type= が別の行になるので、行をつないで読む
  n=$(( $(tr -d '\r\n' < "$key/values.xml" | sed -n 's/.*name="AccountNumber"[^>]*>\([0-9]*\)<.*/\1/p') + 1 ))
fi
cat > "$key/values.xml" <<XML
<values>
<value name="AccountNumber" type="int">$n</value>
<value name="InstallId" type="string">$(cat /proc/sys/kernel/random/uuid)</value>
<value name="DordetiaServerUrl" type="string">http://127.0.0.1:$port</value>
<value name="UserAPIUrl" type="string">http://127.0.0.1:$port</value>
<value name="WaitAfterRest" type="string">100</value>
</values>
XML
slot="$key/account$(printf %05d $n)"
mkdir -p "$slot"
cat > "$slot/values.xml" <<XML
<values>
<value name="AccountID" type="string">$id</value>
<value name="SID" type="string">$sid</value>
<value name="GUID" type="string">$guid</value>
</values>
XML
db="$data/RensaRexClient/${guid}_account.db"
rm -f "$db"
python3 - "$db" "$root/002_RensaRex/src/Dordetia/DB/account.sql" "$id" "$sid" "$guid" "$password" "$cabinet" <<'PY'
import sqlite3, sys, time
db, schema, uid, sid, guid, password, cabinet = sys.argv[1:]
con = sqlite3.connect(db)
con.executescript(open(schema, encoding='utf-8').read())
now = time.strftime('%Y/%m/%d %H:%M:%S')
con.execute("INSERT INTO ACCOUNT (USER_ID, SID, GUID, PASSWORD, DORDETIA_DIR, BUCKET_NAME, IS_SECURE, CREATE_DATE, MODIFY_DATE, LOGIN_FLG)"
            " VALUES (?, ?, ?, ?, ?, ?, 0, ?, ?, 1)", (uid, sid, guid, password, cabinet, uid, now, now))
con.commit()
PY
# 同期が使うオブジェクトDB (空、002 の object.sql から)
rm -f "$data/RensaRexClient/${guid}_object.db"
python3 -c 'import sqlite3,sys; sqlite3.connect(sys.argv[1]).executescript(open(sys.argv[2],encoding="utf-8").read())' "$data/RensaRexClient/${guid}_object.db" "$root/002_RensaRex/src/Dordetia/DB/object.sql"
mkdir -p "$cabinet/{$guid}"
printf '\r\n[.ShellClassInfo]\r\nLocalizedResourceName=Escape\r\n\r\n' > "$cabinet/{$guid}/desktop.ini"
printf '[.ShellClassInfo] \r\nIconResource=Icon\\RensaRex.ico,0\r\n[PelnoNor]\r\nCabinet = %s\r\nAccount = {%s}\r\n\r\n' "$cabinet" "$guid" > "$cabinet/desktop.ini"
echo "account $id: slot $n, GUID $guid, DB $db, cabinet $cabinet"
