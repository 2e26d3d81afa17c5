#!/usr/bin/env python3
# Replacement for the Microsoft Defender for Endpoint client analyzer (see README): checks the
# machine description named by WINDOWS_HOST_MACHINE for what the sensor and the antivirus need and
# prints one finding a line, "ERROR: ...", "WARNING: ..." or "INFO: ...".
import json, os

with open(os.environ["WINDOWS_HOST_MACHINE"], encoding="utf-8-sig") as f:
    machine = json.load(f)

services = {s.get("name", "").lower(): s for s in machine.get("services", [])}
for name, what in (("sense", "Defender for Endpoint sensor"), ("windefend", "Defender Antivirus")):
    status = services.get(name, {}).get("status")
    if status is None:
        print(f"ERROR: {what} service ({name}) is not installed")
    elif status.lower() != "running":
        print(f"ERROR: {what} service ({name}) is {status.lower()}")
    else:
        print(f"INFO: {what} service ({name}) is running")

status = machine.get("mp_computer_status")
if status is None:
    print("ERROR: Defender Antivirus status is not available")
else:
    for flag in ("AntivirusEnabled", "RealTimeProtectionEnabled", "BehaviorMonitorEnabled"):
        if status.get(flag) is False:
            print(f"WARNING: {flag} is off")
    age = status.get("AntivirusSignatureAge")
    if isinstance(age, int) and age > 7:
        print(f"WARNING: security intelligence is {age} days old")
    print(f"INFO: antivirus signature version {status.get('AntivirusSignatureVersion')}")
