@echo off
rem DaldaDor.Agent.Launcher.cmd: what the elevated DaldaDor tasks run, as
rem   cmd.exe /d /s /c ""(this file)" "(system directory)" "(Agent argument)" ..."
rem The first argument is the system directory; the rest are the Agent's own, each already quoted.
rem The Agent runs elevated, so nothing the account's environment sets may steer the command
rem shell, the .NET host or the tools the Agent starts: ComSpec and PATH point into the system
rem directory and the runtime variables (as HostEnvironment lists them) are cleared.
setlocal EnableExtensions DisableDelayedExpansion
set "ComSpec=%~1\cmd.exe"
set "PATH=%~1;%~1\WindowsPowerShell\v1.0"
for %%P in (DOTNET_ COMPLUS_ CORECLR_ COREHOST_ COR_) do for /f "delims==" %%V in ('set %%P 2^>nul') do set "%%V="
cd /d "%~dp0"
"%~dp0DaldaDor.Agent.exe" %2 %3
exit /b %ERRORLEVEL%
