# make test: builds the native stand-ins, the server, the service host and the call-center
# stand-in, then runs the tests under Mono (PostgreSQL from scripts/startdb.sh must be up).
LIB = $(CURDIR)/stubs/lib

build:
	$(MAKE) -C stubs
	dotnet build -nologo -v q src/CCRSAppSvr.csproj
	dotnet build -nologo -v q stubs/CallCenter/CallCenter.csproj
	dotnet build -nologo -v q src/CCRSAppServer/CCRSAppServer.csproj

test: build
	LD_LIBRARY_PATH=$(LIB) dotnet test -nologo tests/CCRSAppSvr.Tests

.PHONY: build test
