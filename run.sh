#!/bin/bash
# ./run.sh test: builds and runs the tests. ./run.sh start: starts the add-in in the Visual Studio
# stand-in. Both install what this machine lacks and set up the sample database behind the SQL
# Server stand-in first.
set -e
cd "$(dirname "$0")"
{ command -v mono && command -v xvfb-run && command -v mariadb; } >/dev/null || {
	apt-get update -qq
	DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete xvfb mariadb-server
} >/dev/null
pgrep -x mariadbd >/dev/null || service mariadb start
mariadb -e "DROP DATABASE IF EXISTS Sample; CREATE DATABASE Sample;
	CREATE USER IF NOT EXISTS dlinq@localhost IDENTIFIED BY 'dlinq'; GRANT ALL ON Sample.* TO dlinq@localhost;"
mariadb Sample < stubs/SqlServer/sample.sql
mariadb Sample < stubs/SqlServer/mariadb.sql
dotnet build stubs/SqlServer -nologo -v q
dotnet build tests -nologo -v q
mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe 14330 &
trap "kill $!" EXIT
timeout 60 bash -c 'until (exec 3<>/dev/tcp/127.0.0.1/14330) 2>/dev/null; do sleep 0.5; done'
export MONO_IOMAP=all
if [ "$1" = start ]; then
	echo "Connection string: Server=127.0.0.1,14330;Database=Sample;User Id=dlinq;Password=dlinq"
	$([ -n "$DISPLAY" ] || echo xvfb-run -a) mono stubs/VisualStudio/bin/Debug/net48/VisualStudio.exe src/bin/Debug/net48/DLinqEntityGenerator.AddIn
else
	xvfb-run -a dotnet test tests --no-build --blame-hang-timeout 5m
fi
