#!/usr/bin/env bash
# Stand-in for the Windows fonts folder: PdfExportService's font resolver reads Arial and Consolas
# (arial*.ttf, consola*.ttf) from the user's Fonts folder, which on Linux is $HOME/.fonts. This
# links Debian's DejaVu Sans and DejaVu Sans Mono (fonts-dejavu-core, fonts-dejavu-extra) there
# under those eight file names. Not needed on Windows.
set -eu
src=/usr/share/fonts/truetype/dejavu
dst="$HOME/.fonts"
mkdir -p "$dst"
while read -r name face; do
    ln -sf "$src/$face.ttf" "$dst/$name.ttf"
done <<'MAP'
arial DejaVuSans
arialbd DejaVuSans-Bold
ariali DejaVuSans-Oblique
arialbi DejaVuSans-BoldOblique
consola DejaVuSansMono
consolab DejaVuSansMono-Bold
consolai DejaVuSansMono-Oblique
consolaz DejaVuSansMono-BoldOblique
MAP
