#!/usr/bin/env bash
# Makes a Wine prefix (x86_64 only) in which VelteVan.exe runs: builds stubs/wine/wshshell.c, a
# stand-in for the WScript.Shell shortcut object that Wine leaves unimplemented, registers it
# there as WScript.Shell, and gives the prefix TrueType fonts that WPF can find.
# Usage: WINEPREFIX=$HOME/.wine-lorrevio bash stubs/wine/prefix.sh
set -euo pipefail
: "${WINEPREFIX:?set WINEPREFIX to the prefix folder}"
export WINEPREFIX WINEDEBUG=-all
cd "$(dirname "$0")"
wineboot -i
x86_64-w64-mingw32-gcc -shared -O2 -o "$WINEPREFIX/drive_c/windows/system32/lorrevio-wshshell.dll" \
    wshshell.c -lole32 -loleaut32 -luuid -luser32
clsid='{6F1B1A52-3C4E-4E0B-9C1E-5A1D0E7B2C41}'
wine reg add 'HKLM\Software\Classes\WScript.Shell\CLSID' /ve /d "$clsid" /f
wine reg add "HKLM\\Software\\Classes\\CLSID\\$clsid\\InprocServer32" /ve /d 'C:\windows\system32\lorrevio-wshshell.dll' /f
wine reg add "HKLM\\Software\\Classes\\CLSID\\$clsid\\InprocServer32" /v ThreadingModel /d Both /f
# WPF reads the fonts listed in the prefix's Fonts folder; the Windows families it asks for are
# served by Liberation Sans.
for font in /usr/share/fonts/truetype/dejavu/DejaVuSans*.ttf /usr/share/fonts/truetype/liberation/LiberationSans*.ttf; do
    cp "$font" "$WINEPREFIX/drive_c/windows/Fonts/"
    name=$(basename "$font" .ttf)
    wine reg add 'HKLM\Software\Microsoft\Windows NT\CurrentVersion\Fonts' /v "$name (TrueType)" /d "$name.ttf" /f
done
for family in "Segoe UI" Tahoma Arial "Times New Roman" "Microsoft Sans Serif"; do
    wine reg add 'HKCU\Software\Wine\Fonts\Replacements' /v "$family" /d "Liberation Sans" /f
done
wineserver -w
