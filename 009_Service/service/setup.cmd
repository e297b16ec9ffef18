@echo off
rem Installs ObnoLia.exe, the service in this folder, through its ProjectInstaller and starts it.
rem Called by ObnoLia.Service.Setup.exe as: setup.cmd ACCOUNT "USER"
rem ACCOUNT: 0 LocalSystem, 1 LocalService, 2 NetworkService, 3 the account USER (its password is asked here).
cd /d "%~dp0"
set INSTALLUTIL=%windir%\Microsoft.NET\Framework\v4.0.30319\InstallUtil.exe
if exist "%windir%\Microsoft.NET\Framework64\v4.0.30319\InstallUtil.exe" set INSTALLUTIL=%windir%\Microsoft.NET\Framework64\v4.0.30319\InstallUtil.exe
set ACCOUNT_USER=%~2
rem A user name without a domain is a local account: .\NAME.
if "%~1"=="3" if "%ACCOUNT_USER:\=%"=="%ACCOUNT_USER%" set ACCOUNT_USER=.\%ACCOUNT_USER%
set PASSWORD=
if "%~1"=="3" set /p PASSWORD=Password of %ACCOUNT_USER%: 
net stop "ObnoLia Service" >nul 2>&1
"%INSTALLUTIL%" /u ObnoLia.exe >nul 2>&1
"%INSTALLUTIL%" /account="%~1" /user="%ACCOUNT_USER%" /password="%PASSWORD%" ObnoLia.exe
net start "ObnoLia Service"
