#!/usr/bin/env bash
# Stand-in for the Job Book update server. Builds the stand-in JobBook (stubs/JobBook), packs
# jobbook-desktop-VERSION.zip (JobBook/JobBook.exe, JobBook/version.txt) for each VERSION given,
# writes versions.xml (the last VERSION is the active one) and serves them on 127.0.0.1.
# Usage: stubs/update-server.sh [-p PORT] [-d DIR] [-t TEST_VERSION] [-u TESTER,...] VERSION...
set -euo pipefail
port=8000 dir=$(mktemp -d) test_version="" testers=""
while getopts "p:d:t:u:" opt; do
  case $opt in
    p) port=$OPTARG ;; d) dir=$OPTARG ;; t) test_version=$OPTARG ;; u) testers=$OPTARG ;;
    *) exit 2 ;;
  esac
done
shift $((OPTIND - 1))
[ $# -gt 0 ] || { echo "name at least one version" >&2; exit 2; }
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$dir"
dotnet build "$here/JobBook/JobBook.csproj" -c Release -o "$dir/.build" >/dev/null
python3 - "$dir" "$test_version" "$testers" "$@" <<'PY'
import base64, hashlib, os, sys, zipfile
folder, test_version, testers, versions = sys.argv[1], sys.argv[2], sys.argv[3], sys.argv[4:]
entries = []
for version in versions:
    name = "jobbook-desktop-%s.zip" % version
    path = os.path.join(folder, name)
    with zipfile.ZipFile(path, "w", zipfile.ZIP_DEFLATED) as archive:
        archive.write(os.path.join(folder, ".build", "JobBook.exe"), "JobBook/JobBook.exe")
        archive.writestr("JobBook/version.txt", version + "\n")
    data = open(path, "rb").read()
    digest = base64.b64encode(hashlib.sha256(data).digest()).decode()
    entries.append('  <version version="%s" archive_name="%s" size="%d" hash="%s" />' % (version, name, len(data), digest))
logins = "".join("<loginname>%s</loginname>" % t for t in testers.split(",") if t)
with open(os.path.join(folder, "versions.xml"), "w") as f:
    f.write('<?xml version="1.0" encoding="utf-8"?>\n')
    f.write('<version_manifest active_version="%s" test_version="%s">\n' % (versions[-1], test_version))
    f.write("\n".join(entries) + "\n  <testers>%s</testers>\n</version_manifest>\n" % logins)
PY
echo "serving $dir on http://127.0.0.1:$port"
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$dir"
