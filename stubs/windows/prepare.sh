#!/bin/sh
# Stand-in setup for running GarneVia Code under Mono: creates, beside this script, the links named
# with the literal Windows paths that ProjectTask checks with File.Exists (Mono reads
# "Git\cmd\git.exe" relative to the current directory as one file name containing backslashes).
# The links are generated and ignored by git (see /.gitignore). Safe to run again, from anywhere.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
cd "$here"
chmod +x Git/cmd/git.exe nodejs/node.exe dotnet/dotnet.exe taskkill.exe
for target in Git/cmd/git.exe nodejs/node.exe nodejs/node_modules/npm/bin/npm-cli.js dotnet/dotnet.exe; do
    link=$(printf '%s' "$target" | tr / '\\')
    ln -sfn "$target" "$link"
done
