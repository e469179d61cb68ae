#!/usr/bin/env python3
"""Stand-in for the release source of the update client (GitHub Releases).

Usage: python3 stubs/update-server/serve.py FOLDER PACKAGE.zip VERSION NOTES

Copies PACKAGE.zip into FOLDER as AirView-<VERSION>-Win11-x64.zip, writes the signed latest.json
beside it and serves FOLDER on 127.0.0.1 at a free port. The first line
printed is the manifest address to give update:configure as its source. The signature is made by
the openssl command with private-key.pem beside this script, the private half of update-key.xml.
"""
import base64, functools, hashlib, http.server, json, os, shutil, subprocess, sys

if len(sys.argv) != 5:
    sys.exit(__doc__)
folder, package, version, notes = sys.argv[1:]
name = "AirView-%s-Win11-x64.zip" % version
target = os.path.join(folder, name)
os.makedirs(folder, exist_ok=True)
if os.path.abspath(package) != os.path.abspath(target):
    shutil.copyfile(package, target)
with open(target, "rb") as f:
    data = f.read()
payload = json.dumps({"product": "airview-desktop", "platform": "win11-x64", "version": version,
                      "file": name, "size": len(data), "sha256": hashlib.sha256(data).hexdigest(),
                      "notes": notes}, ensure_ascii=False).encode("utf-8")
key = os.path.join(os.path.dirname(os.path.abspath(__file__)), "private-key.pem")
# RSA PKCS#1 v1.5 over SHA-256 of the payload bytes, as RSACryptoServiceProvider.VerifyData checks.
signature = subprocess.run(["openssl", "dgst", "-sha256", "-sign", key], input=payload,
                           stdout=subprocess.PIPE, check=True).stdout
with open(os.path.join(folder, "latest.json"), "w") as f:
    json.dump({"payload": base64.b64encode(payload).decode(),
               "signature": base64.b64encode(signature).decode()}, f)
server = http.server.ThreadingHTTPServer(
    ("127.0.0.1", 0), functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder))
print("http://127.0.0.1:%d/latest.json" % server.server_address[1], flush=True)
server.serve_forever()
