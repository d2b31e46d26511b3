#!/bin/sh
# Starts the stand-in target site on 127.0.0.1:<port> (default 8090): builds the stand-in CMS library and the host
# into its bin, creates its SQLite database (with the sample content) when missing, deploys both site pages into the
# site folder as SiteRequestSupport.DeployPages does (ConvertX.aspx and ConvertX.aspx.cs beside web.config), runs the host.
set -e
site=$(cd "$(dirname "$0")" && pwd)
src="$site/../../EPiServer.MigrationEngine"
port=${1:-8090}
for project in EPiServer SiteHost; do
	dotnet build "$site/../$project/$project.csproj" -nologo -v q -o "$site/bin" >/dev/null
done
mkdir -p "$site/App_Data"
if [ ! -f "$site/App_Data/EPiServerDB.sqlite" ]; then
	cat "$site/EPiServerDB.sql" "$site/SampleContent.sql" | sqlite3 "$site/App_Data/EPiServerDB.sqlite" >/dev/null
fi
for page in ConvertNativeFileSystem.aspx ConvertLinks.aspx; do
	cp "$src/SiteDeployedPages/$page" "$site/$page"
	cp "$src/$page.cs" "$site/$page.cs"
done
MONO_IOMAP=all exec mono "$site/bin/SiteHost.exe" "$site" "$port"
