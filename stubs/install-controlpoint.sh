#!/bin/sh
# Stand-in for an installed ControlPoint: lays out in the current folder what the real installer
# leaves on Windows, for runs with MONO_IOMAP=all and MONO_REGISTRY_PATH set. The configuration
# tool stand-in goes to C:/Program Files/Brabefen/ControlPoint/ControlPointFeatures, and its
# install folder is registered as InstallLocation under the Brabefen product's Uninstall key.
set -e
install="$PWD/C:/Program Files/Brabefen/ControlPoint"
mkdir -p "$install/ControlPointFeatures"
cp "$(dirname "$0")/ControlPointConfiguration/bin/${CONFIGURATION:-Debug}/net48/ControlPointConfiguration.exe" "$install/ControlPointFeatures/"
# Mono keeps the trailing backslash of a working directory such as ...\ControlPointFeatures\.
ln -sfn ControlPointFeatures "$install/ControlPointFeatures\\"
key="$MONO_REGISTRY_PATH/LocalMachine/software/microsoft/windows/currentversion/uninstall/{4d0e9bcc-3347-42ab-8495-5b2906239424}"
mkdir -p "$key"
echo "<values><value name=\"InstallLocation\" type=\"string\">$install</value></values>" > "$key/values.xml"
