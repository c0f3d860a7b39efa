#!/usr/bin/env bash
# Installs what a fresh machine lacks and starts the local services the agent's plugins call:
# Azurite (blob storage) on 127.0.0.1:10000 and an OpenSSH server on 127.0.0.1:2222 with the user
# of SFTPServerSettings.json. It also lays out the KoSIT stand-in folder (stubs/kosit/build.sh).
# State lives under .work/ in the project root. Run as root (apt-get, useradd).
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
work="$root/.work"
mkdir -p "$work"

need=()
command -v sshd >/dev/null || [ -x /usr/sbin/sshd ] || need+=(openssh-server)
command -v javac >/dev/null || need+=(openjdk-17-jdk-headless)
[ -f /usr/share/java/Saxon-HE.jar ] || need+=(libsaxonhe-java)
command -v zip >/dev/null || need+=(zip)
command -v openssl >/dev/null || need+=(openssl)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
command -v azurite-blob >/dev/null || npm install -g --silent azurite@3.35.0 >/dev/null

# Azurite, blob service only.
if ! (exec 3<>/dev/tcp/127.0.0.1/10000) 2>/dev/null; then
  mkdir -p "$work/azurite"
  nohup azurite-blob --blobHost 127.0.0.1 --blobPort 10000 --location "$work/azurite" --skipApiVersionCheck \
    > "$work/azurite.log" 2>&1 &
fi

# OpenSSH with its own config and host key, password login for the SFTP user.
user=bcagent
id "$user" >/dev/null 2>&1 || useradd -m -s /bin/bash "$user"
echo "$user:bcagent-sftp" | chpasswd
install -d -o "$user" -g "$user" "/home/$user/upload"
if ! (exec 3<>/dev/tcp/127.0.0.1/2222) 2>/dev/null; then
  mkdir -p "$work/sshd" /run/sshd
  [ -f "$work/sshd/host_key" ] || ssh-keygen -q -t ed25519 -N "" -f "$work/sshd/host_key"
  cat > "$work/sshd/sshd_config" <<CONF
ListenAddress 127.0.0.1
Port 2222
HostKey $work/sshd/host_key
PidFile $work/sshd/sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
AllowUsers $user
Subsystem sftp internal-sftp
CONF
  /usr/sbin/sshd -f "$work/sshd/sshd_config" -E "$work/sshd.log"
fi

bash "$root/stubs/kosit/build.sh" "$work/einvoice"

for port in 10000 2222; do
  for _ in $(seq 1 50); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
done
# The blob container named in the shipped settings, made once in Azurite's development account
# (UseDevelopmentStorage=true) with a Shared Key request; an existing one is left as it is.
python3 - "$root"/src/BusinessCentralAgent/{AzureBlobStorage,PrinterPlugin}Settings.json <<'PY'
import base64, hashlib, hmac, json, sys, urllib.error, urllib.request
from email.utils import formatdate
account = "devstoreaccount1"
key = base64.b64decode("Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==")
for name in sorted({json.load(open(path))["BlobStorage"]["ContainerName"] for path in sys.argv[1:]}):
    headers = {"x-ms-date": formatdate(usegmt=True), "x-ms-version": "2021-08-06"}
    signed = "PUT\n" + "\n" * 11 + "".join(f"{k}:{v}\n" for k, v in sorted(headers.items())) + f"/{account}/{account}/{name}\nrestype:container"
    signature = base64.b64encode(hmac.new(key, signed.encode(), hashlib.sha256).digest()).decode()
    headers["Authorization"] = f"SharedKey {account}:{signature}"
    request = urllib.request.Request(f"http://127.0.0.1:10000/{account}/{name}?restype=container", None, headers, method="PUT")
    try:
        urllib.request.urlopen(request).close()
        print(f"Blob container {name} created")
    except urllib.error.HTTPError as error:
        if error.code != 409: raise
PY

echo "Services ready: Azurite 127.0.0.1:10000, sshd 127.0.0.1:2222; BCAGENT_EINVOICE_HOME=$work/einvoice"
