# Sourced by start.sh and test.sh: lays out a run folder (RUN_DIR, default ./run) holding a copy of
# the example install, the registry and the service state, and points Mono at the stand-ins.
top=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
RUN_DIR=${RUN_DIR:-$top/run}
INSTALL=$RUN_DIR/install
ds=$top/DisplayStatus
mkdir -p "$INSTALL/Logs" "$RUN_DIR/services" "$RUN_DIR/registry/LocalMachine/software/surveillancesystem"
cp -rn "$ds/example/." "$INSTALL/"
cp "$ds/stubs/Adm/bin/Debug/net48/adm.exe" "$INSTALL/"
sed -i "s|^LogPath=.*|LogPath=$INSTALL/Logs|" "$INSTALL/SurvPro2.ini"
# Writes InstallPath=$2 as the only value of the Mono registry key folder $1.
registerInstallPath() {
	printf '<values>\n<value name="InstallPath"\ntype="string">%s</value>\n</values>\n' "$2" > "$1/values.xml"
}
registerInstallPath "$RUN_DIR/registry/LocalMachine/software/surveillancesystem" "$INSTALL"
# The recording server's service name, as the code's constant holds it; installed and stopped.
SERVICE_NAME=$(sed -n 's/.*RecorderServerServiceName = "\(.*\)";/\1/p' "$ds/src/DisplayStatus/OEMStrings.cs")
[ -f "$RUN_DIR/services/$SERVICE_NAME" ] || echo Stopped > "$RUN_DIR/services/$SERVICE_NAME"
export RUN_DIR INSTALL SERVICE_NAME MONO_IOMAP=all MONO_REGISTRY_PATH=$RUN_DIR/registry SERVICE_STATE_DIR=$RUN_DIR/services
export MONO_PATH=$ds/stubs/ServiceProcess/bin/Debug/net48
export LD_LIBRARY_PATH=$ds/stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
# The Download Manager's install folder, registered as InstallPath where SSCM.Interface's Factory
# looks, under the names that DownloadManager's OEMStrings holds.
dmStrings=$top/DownloadManager/src/DownloadManager/OEMStrings.cs
dmKey=$(sed -n 's/.*RegistryLocation = "\(.*\)";/\1/p' "$dmStrings" | sed 's/\\\\/\//g')/$(sed -n 's/.*ProgramName = "\(.*\)";/\1/p' "$dmStrings")
dmKey=$RUN_DIR/registry/LocalMachine/${dmKey,,}
DM_INSTALL=$RUN_DIR/downloadmanager
mkdir -p "$DM_INSTALL" "$dmKey"
registerInstallPath "$dmKey" "$DM_INSTALL"
SSCMMANAGER=$top/DownloadManager/src/SSCMManager/bin/Debug/net48/SSCMManager.exe
export DM_INSTALL SSCMMANAGER
SSCMREGISTER=$top/SSCMRegister/src/SSCMRegister/bin/Debug/net48/SSCMRegister.exe
export SSCMREGISTER
