#!/bin/sh
# STAND-IN Steam: lays out a Steam folder with CS2 (app 730) installed under the scratch HOME given
# as $1, where the companion's Steam environment looks on Linux (~/.steam/steam). Nothing runs.
set -e
steam="$1/.steam/steam"
mkdir -p "$steam/steamapps"
printf '"libraryfolders"\n{\n\t"0"\n\t{\n\t\t"path"\t\t"%s"\n\t}\n}\n' "$steam" > "$steam/steamapps/libraryfolders.vdf"
printf '"AppState"\n{\n\t"appid"\t\t"730"\n\t"name"\t\t"Counter-Strike 2"\n}\n' > "$steam/steamapps/appmanifest_730.acf"
