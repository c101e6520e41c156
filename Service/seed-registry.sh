#!/bin/bash
# Writes a fresh install's settings into the registry folder MONO_REGISTRY_PATH names: the module
# choice, both filters in order, the engine port, installation details with the licence server
# stand-in as Installation\Connect, exception handling to the error-report stand-in and a log
# file, the activity log folder and the community threshold. Logs go under $1 (the run folder).
# Usage: MONO_REGISTRY_PATH=<folder> bash Service/seed-registry.sh <run folder>
set -euo pipefail
RUN=$(mkdir -p "$1" && cd "$1" && pwd)
ROOT=$(cd "$(dirname "$0")/.." && pwd)
mkdir -p "$RUN/logs/activity"
csharp <<EOF2
using Microsoft.Win32;
RegistryKey k = Registry.LocalMachine.CreateSubKey(@"Software\PellaLor\Enterprise\Settings");
k.SetValue("Name", "PellaLor"); k.SetValue("Version", "1.0"); k.SetValue("AdminPW", "admin");
k.SetValue("EnginePort", 2412); k.SetValue("Log", 1); k.SetValue("postprocessing", 4);
k.SetValue("defaultmailboxenabledstate", 1);
k.CreateSubKey("Modules").SetValue("MailServer", "PellaLor.Enterprise.MailServer.ExchangeServer");
k.CreateSubKey("Modules").SetValue("UserDirectory", "PellaLor.Enterprise.UserDirectory.ActiveDirectory");
k.CreateSubKey("Filters").SetValue("6a87adb0-c5ad-48cf-963d-c14f71732c5f", 0);
k.CreateSubKey("Filters").SetValue("4e3e5411-9a5d-4280-84da-4a6a0cd3ba92", 1);
k.CreateSubKey("ActivityLog").SetValue("LogfilePath", "$RUN/logs/activity");
k.CreateSubKey("ActivityLog").SetValue("CreateLogFile", 4);
k = Registry.LocalMachine.CreateSubKey(@"Software\PellaLor\Installation");
k.SetValue("Identity", "$(cat /proc/sys/kernel/random/uuid)"); k.SetValue("MachineKey", "$(cat /proc/sys/kernel/random/uuid)");
k.SetValue("EngineVersion", "1.0"); k.SetValue("Directory", "$ROOT");
k.SetValue("Company", "Example Ltd"); k.SetValue("Contact", "Administrator"); k.SetValue("EMail", "admin@example.local");
k.SetValue("Connect", "http://127.0.0.1:${LICENCE_PORT:-2416}/licencing.asmx");
k.SetValue("DefaultMailboxEnabledState", "True");
k = Registry.LocalMachine.CreateSubKey(@"Software\PellaLor\Enterprise\ExceptionHandling");
k.SetValue("Enabled", 1); k.SetValue("Web", 1); k.SetValue("File", 1); k.SetValue("EventLog", 0);
k.SetValue("WebUrl", "http://127.0.0.1:${ERRORREPORT_PORT:-2417}/errhandler.asmx");
k.SetValue("LogFile", "$RUN/logs/errors.log");
Registry.LocalMachine.CreateSubKey(@"Software\PellaLor\Thresholds").SetValue("Filter", 50);
Registry.LocalMachine.Flush();
EOF2
