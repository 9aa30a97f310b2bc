#!/usr/bin/env python3
"""Stand-in for the publishing side of the update website (https://updates.example/downloads/),
which this machine cannot reach. It writes the site folder that stubs/server.py serves:

  sitetool.py pack SPEC [--site DIR] [--unpacked DIR] [--game DIR]
      A signed patch pack from a spec file (see stubs/example/spec-v1.json): sizes and SHA-256
      values, forward, reverse and legacy patches made with bsdiff, the signed manifest, the zip
      at <client>/v<version>/BetterRTNWPatches-v<version>.zip and the signed <client>/channel.json.
      --unpacked also leaves the unpacked pack (for --local-release); --game lays out a game
      folder holding the original files of the first build and game_Data/app.info.
  sitetool.py patcher FOLDER VERSION [--site DIR]
      A patcher release from a published program folder holding BetterRTNW.exe: the zip with
      SHA256SUMS.txt at patcher/v<version>/BetterRTNW-win-x64.zip and the signed patcher/channel.json.

Everything is signed with stubs/release-private-key.pem (ECDSA P-256, SHA-256, DER signatures,
made by the openssl command line), whose public half the program embeds.
"""
import argparse, base64, datetime, hashlib, json, os, shutil, subprocess, sys, tempfile, zipfile

HERE = os.path.dirname(os.path.abspath(__file__))
KEY = os.path.join(HERE, "release-private-key.pem")
# The Unity company and product names of each client (ClientProfiles in src/Client.cs).
CLIENTS = {"SEA": ("roworldsea_aos", "Ragnarok The New World"), "HMT": ("sanqi", "RO仙境傳說 - 世界之旅")}


def sign(data):
    with tempfile.NamedTemporaryFile() as source:
        source.write(data)
        source.flush()
        der = subprocess.run(["openssl", "dgst", "-sha256", "-sign", KEY, source.name],
                             check=True, capture_output=True).stdout
    return base64.b64encode(der).decode("ascii")


def sha256(path):
    with open(path, "rb") as stream:
        return hashlib.sha256(stream.read()).hexdigest().upper()


def write_channel(site, folder, channel):
    payload = json.dumps(channel, indent=2).encode("utf-8")
    envelope = {"schemaVersion": 1, "payload": base64.b64encode(payload).decode("ascii"), "signature": sign(payload)}
    os.makedirs(os.path.join(site, folder), exist_ok=True)
    with open(os.path.join(site, folder, "channel.json"), "w") as stream:
        json.dump(envelope, stream, indent=2)


def artifact(site, relative):
    path = os.path.join(site, relative)
    return {"path": relative, "sha256": sha256(path), "size": os.path.getsize(path)}


def pack(args):
    base = os.path.dirname(os.path.abspath(args.spec))
    with open(args.spec, encoding="utf-8") as stream:
        spec = json.load(stream)
    client, version = spec["client"], spec["version"]
    work = tempfile.mkdtemp()
    patches = os.path.join(work, "patches")
    os.makedirs(patches)

    def asset_from(name, path):
        shutil.copyfile(path, os.path.join(patches, name))
        return {"name": name, "sha256": sha256(path), "size": os.path.getsize(path)}

    def diff(name, old, new):
        target = os.path.join(patches, name)
        subprocess.run(["bsdiff", old, new, target], check=True)
        return {"name": name, "sha256": sha256(target), "size": os.path.getsize(target)}

    def source_diffs(prefix, names):
        return [{"assetName": os.path.basename(name)[:-len(".diff")] if name.endswith(".diff") else os.path.basename(name),
                 "diff": asset_from(prefix + "." + os.path.basename(name), os.path.join(base, name))} for name in names]

    builds = []
    for build in spec["builds"]:
        modifications = []
        for mod in build["modifications"]:
            prefix = build["id"] + "." + mod["id"]
            files = []
            for index, file in enumerate(mod.get("files", [])):
                original, patched = os.path.join(base, file["original"]), os.path.join(base, file["patched"])
                name = f"{prefix}.{index}"
                legacy = []
                for number, old in enumerate(file.get("legacy", [])):
                    old = os.path.join(base, old)
                    legacy.append({"sourceSha256": sha256(old), "sourceSize": os.path.getsize(old),
                                   "toCurrent": diff(f"{name}.legacy{number}.current", old, patched),
                                   "toOriginal": diff(f"{name}.legacy{number}.original", old, original)})
                files.append({"path": file["path"],
                              "originalSha256": sha256(original), "originalSize": os.path.getsize(original),
                              "patchedSha256": sha256(patched), "patchedSize": os.path.getsize(patched),
                              "forward": diff(name + ".forward", original, patched),
                              "reverse": diff(name + ".reverse", patched, original),
                              "legacyPatchedStates": legacy,
                              "sourceDiffs": source_diffs(name, file.get("sourceDiffs", []))})
            entry = {"id": mod["id"], "name": mod["name"], "description": mod.get("description", ""),
                     "defaultEnabled": mod.get("defaultEnabled", True), "files": files}
            for key in ("hidden", "loader", "statePath"):
                if key in mod:
                    entry[key] = mod[key]
            if "sourceDiffs" in mod:
                entry["sourceDiffs"] = source_diffs(prefix, mod["sourceDiffs"])
            modifications.append(entry)
        builds.append({"id": build["id"], "displayName": build["displayName"], "modifications": modifications})

    generated = spec.get("generatedAtUtc") or datetime.datetime.now(datetime.timezone.utc).isoformat()
    manifest = {"schemaVersion": 3, "releaseVersion": version, "client": client, "generatedAtUtc": generated,
                "minimumInstallerVersion": spec.get("minimumInstallerVersion", "1.0.0"),
                "processNames": spec.get("processNames", ["game.exe"]), "builds": builds}
    manifest_bytes = json.dumps(manifest, indent=2, ensure_ascii=False).encode("utf-8")
    with open(os.path.join(work, "manifest.json"), "wb") as stream:
        stream.write(manifest_bytes)
    with open(os.path.join(work, "manifest.sig"), "w") as stream:
        stream.write(sign(manifest_bytes))

    relative = f"{client.lower()}/v{version}/BetterRTNWPatches-v{version}.zip"
    archive = os.path.join(args.site, relative)
    os.makedirs(os.path.dirname(archive), exist_ok=True)
    with zipfile.ZipFile(archive, "w", zipfile.ZIP_DEFLATED) as zipped:
        for name in ("manifest.json", "manifest.sig"):
            zipped.write(os.path.join(work, name), name)
        for name in sorted(os.listdir(patches)):
            zipped.write(os.path.join(patches, name), "patches/" + name)
    write_channel(args.site, client.lower(),
                  {"schemaVersion": 1, "client": client, "releaseVersion": version, "archive": artifact(args.site, relative)})
    print(f"{client} patch pack v{version}: {archive}")

    if args.unpacked:
        shutil.rmtree(args.unpacked, ignore_errors=True)
        shutil.copytree(work, args.unpacked)
        print("Unpacked pack: " + args.unpacked)
    if args.game:
        company, product = CLIENTS[client]
        os.makedirs(os.path.join(args.game, "game_Data"), exist_ok=True)
        with open(os.path.join(args.game, "game_Data", "app.info"), "w", encoding="utf-8") as stream:
            stream.write(company + "\n" + product)
        for mod in spec["builds"][0]["modifications"]:
            for file in mod.get("files", []):
                target = os.path.join(args.game, *file["path"].split("/"))
                os.makedirs(os.path.dirname(target), exist_ok=True)
                shutil.copyfile(os.path.join(base, file["original"]), target)
        print("Game folder: " + args.game)
    shutil.rmtree(work)


def patcher(args):
    folder, version = args.folder, args.version
    if not os.path.isfile(os.path.join(folder, "BetterRTNW.exe")):
        sys.exit("The published folder has no BetterRTNW.exe: " + folder)
    files = sorted(os.path.relpath(os.path.join(root, name), folder).replace(os.sep, "/")
                   for root, _, names in os.walk(folder) for name in names)
    files = [name for name in files if name != "SHA256SUMS.txt"]
    sums = "".join(f"{sha256(os.path.join(folder, name))}  {name}\n" for name in files)
    relative = f"patcher/v{version}/BetterRTNW-win-x64.zip"
    archive = os.path.join(args.site, relative)
    os.makedirs(os.path.dirname(archive), exist_ok=True)
    with zipfile.ZipFile(archive, "w", zipfile.ZIP_DEFLATED) as zipped:
        for name in files:
            zipped.write(os.path.join(folder, name), name)
        zipped.writestr("SHA256SUMS.txt", sums)
    write_channel(args.site, "patcher", {"schemaVersion": 1, "releaseVersion": version,
                                         "entryPoint": "BetterRTNW.exe", "archive": artifact(args.site, relative)})
    print(f"Patcher v{version}: {archive}")


def main():
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    commands = parser.add_subparsers(dest="command", required=True)
    command = commands.add_parser("pack")
    command.add_argument("spec")
    command.add_argument("--unpacked")
    command.add_argument("--game")
    command.set_defaults(run=pack)
    command = commands.add_parser("patcher")
    command.add_argument("folder")
    command.add_argument("version")
    command.set_defaults(run=patcher)
    for command in commands.choices.values():
        command.add_argument("--site", default=os.path.join(HERE, "site"))
    args = parser.parse_args()
    args.run(args)


if __name__ == "__main__":
    main()
