#!/usr/bin/env python3
"""Stand-in for the studio's update service, which is not part of this project.

Packs the built stand-in game (stubs/MellaRexGame) into MellaRex_<version>.zip and writes, into one folder,
version.json for it (the zip's real SHA-256, a download_url to this server, a changelog), news.json and a
plain image for each news item, then serves that folder on 127.0.0.1. Edit the files there while it runs
to try other answers (a wrong sha256, a text changelog, every news item disabled).
"""
import argparse, functools, hashlib, http.server, json, os, struct, zipfile, zlib

HERE = os.path.dirname(os.path.abspath(__file__))


def write_png(path, width, height, rgb):
    def chunk(kind, data):
        return struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    pixels = zlib.compress((b"\0" + bytes(rgb) * width) * height)
    header = struct.pack(">IIBBBBB", width, height, 8, 2, 0, 0, 0)
    with open(path, "wb") as f:
        f.write(b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", header) + chunk(b"IDAT", pixels) + chunk(b"IEND", b""))


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--version", default="1.0.0")
    parser.add_argument("--game", default=os.path.join(HERE, "MellaRexGame", "bin", "Debug", "net48", "MellaRexGame.exe"))
    parser.add_argument("--folder", default=os.path.join(HERE, "served"))
    parser.add_argument("--changelog", help="changelog text; by default a URL to changelog.txt on this server")
    args = parser.parse_args()
    base = f"http://127.0.0.1:{args.port}/"
    os.makedirs(args.folder, exist_ok=True)

    package = f"MellaRex_{args.version}.zip"
    with zipfile.ZipFile(os.path.join(args.folder, package), "w", zipfile.ZIP_DEFLATED) as archive:
        archive.write(args.game, "MellaRexGame.exe")
    with open(os.path.join(args.folder, package), "rb") as f:
        sha256 = hashlib.sha256(f.read()).hexdigest()
    with open(os.path.join(args.folder, "changelog.txt"), "w") as f:
        f.write(f"MellaRex {args.version}\n- Stand-in build of the game.\n")
    version = {
        "version_number": args.version,
        "filename": package,
        "download_url": base + package,
        "sha256": sha256,
        "changelog": args.changelog or base + "changelog.txt",
        "description": f"MellaRex {args.version}: stand-in build served by the stand-in update service.",
    }
    news = [
        ("Season of Embers", "Update", "<p>The <b>ember valleys</b> open with new quests.</p>", True, (92, 40, 28)),
        ("Community Cup", "Event", "<p>Sign up your team before <i>Friday</i>.</p>", True, (24, 52, 96)),
        ("Patch notes", "", "Balance changes for <b>every</b> class.<br> Read them all.", True, (30, 78, 60)),
        ("Hidden draft", "News", "This item is not enabled.", False, (60, 60, 60)),
    ]
    items = []
    for index, (title, kind, description, enabled, rgb) in enumerate(news, 1):
        write_png(os.path.join(args.folder, f"news{index}.png"), 1280, 604, rgb)
        items.append({"title": title, "description": description, "image": f"{base}news{index}.png", "type": kind, "enabled": enabled})
    for name, data in (("version.json", version), ("news.json", items)):
        with open(os.path.join(args.folder, name), "w") as f:
            json.dump(data, f, indent=2)

    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=args.folder)
    print(f"stand-in update service: version {args.version} from {args.folder} on {base}", flush=True)
    http.server.ThreadingHTTPServer(("127.0.0.1", args.port), handler).serve_forever()


if __name__ == "__main__":
    main()
