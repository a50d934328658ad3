#!/usr/bin/env bash
# 手動で試すための準備: 移行ツール (005) が読む旧クライアント (V2) のインストールを、このマシンに作る。
#   <ProgramData>\IXLARIO CORPORATION\InstallInfo.Dordetia.xml (InstallPath = <install dir>)、
#   <install dir>/server.db (005 の server.sql から: アカウント、自動ダウンロードの行、CONFIG)、
#   Mono のレジストリの旧キー HKLM software\IXLARIO CORPORATION\RensaRex。
# 使い方: MONO_REGISTRY_PATH=<dir> examples/make-old-install.sh <install dir> ID:PASSWORD [ID:PASSWORD ...]
#   PASSWORD は server.db の PASSWORD 列 (クラウドのスタンドインの --account ID:PASSWORD と同じ値)
set -e
dir=$1; shift || true
[ -n "$dir" ] && [ $# -gt 0 ] || { echo "usage: $0 INSTALL_DIR ID:PASSWORD [ID:PASSWORD ...]" >&2; exit 2; }
root=$(cd "$(dirname "$0")/.." && pwd)
mkdir -p "$dir"; dir=$(cd "$dir" && pwd)
reg=${MONO_REGISTRY_PATH:-/etc/mono/registry}
key="$reg/LocalMachine/software/ixlario corporation/rensarex"
# Mono 上の CommonApplicationData は /usr/share
data="/usr/share/IXLARIO CORPORATION"
mkdir -p "$key" "$data"
printf '<?xml version="1.0" encoding="utf-8"?>\n<InstallInfo><InstallPath>%s</InstallPath><Version>2.0.0.0</Version></InstallInfo>\n' "$dir" > "$data/InstallInfo.Dordetia.xml"
cat > "$key/values.xml" <<XML
<values>
<value name="DordetiaServerUrl" type="string">http://127.0.0.1:8080</value>
<value name="ServerSyncSpan" type="int">10</value>
<value name="ProxyUserMode" type="int">1</value>
<value name="DordetiaNotifyGetTime" type="string">09:30</value>
</values>
XML
rm -f "$dir/server.db"
python3 - "$dir/server.db" "$root/005_migrate/src/server.sql" "$dir" "$@" <<'PY'
import sqlite3, sys, uuid
db, schema, dir = sys.argv[1:4]
con = sqlite3.connect(db)
con.executescript(open(schema, encoding='utf-8').read())
con.execute("INSERT INTO CONFIG VALUES (30, 500, 24, 1024, 1, 0)")
for arg in sys.argv[4:]:
    uid, password = arg.split(':', 1)
    guid = str(uuid.uuid4())
    con.execute("INSERT INTO ACCOUNT (GUID, USER_ID, PASSWORD, DORDETIA_DIR, ESCAPED_DIR, BUCKET_NAME) VALUES (?, ?, ?, ?, ?, ?)",
                (guid, uid, password, dir + '/' + uid, dir + '/' + uid + '_old', uid))
    # 自動ダウンロードの 2 行と、一覧に出ない行 (自動でないもの、削除済みのもの)
    for path, auto, deleted in (('cab1/report.txt', 1, 0), ('cab1/docs/memo.txt', 1, 0), ('cab1/other.txt', 0, 0), ('cab1/gone.txt', 1, 1)):
        con.execute("INSERT INTO CLNT_OBJECT (OWNER, PATH, AUTO_FLG, DEL_FLG) VALUES (?, ?, ?, ?)", (guid, path, auto, deleted))
    print("account %s: GUID %s" % (uid, guid))
con.commit()
PY
echo "old install: $dir (InstallInfo $data/InstallInfo.Dordetia.xml, registry $key)"
