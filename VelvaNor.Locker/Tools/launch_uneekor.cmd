@echo off
rem Tools\launch_uneekor.cmd, shipped beside VelvaNor.Locker.exe: restarts a running Uneekor Launcher
rem when a GSPro tile press started no GSPro (SessionAppLauncher's recycle). The Launcher keeps the start-up
rem options Configure Launcher gave it, debug port included: this only closes it and starts it again.
powershell -NoProfile -ExecutionPolicy Bypass -Command "$p = Get-Process UneekorLauncher -ErrorAction SilentlyContinue; $exe = ($p | Where-Object Path | Select-Object -First 1).Path; if (-not $exe) { exit 1 }; $p | Stop-Process -Force; Start-Sleep -Seconds 2; Start-Process $exe"
