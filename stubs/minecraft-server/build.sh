#!/usr/bin/env bash
# 编译替身服务端为 server.jar，并复制到 stubs/mirror 里每个该有 jar 的路径（构建产物，不入库）。
set -euo pipefail
cd "$(dirname "$0")"
rm -rf classes && mkdir classes
javac --release 8 -d classes StandInServer.java
jar cfe server.jar StandInServer -C classes .
for path in piston-data.mojang.com/v1/objects/stand-in/server.jar \
    fill-data.papermc.io/v1/objects/stand-in/paper-1.21.1-133.jar \
    meta.fabricmc.net/v2/versions/loader/1.21.1/0.16.5/1.0.1/server/jar; do
    mkdir -p "../mirror/$(dirname "$path")"
    cp server.jar "../mirror/$path"
done
