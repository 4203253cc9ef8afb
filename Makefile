# make test: builds the native stand-ins, the server, the service host and the call-center
# stand-in, starts PostgreSQL with the schema (scripts/startdb.sh), makes the TLS certificate
# pair (scripts/certs.sh) and runs the tests under Mono.
LIB = $(CURDIR)/stubs/lib

build:
	$(MAKE) -C stubs
	dotnet build -nologo -v q src/CCRSAppSvr.csproj
	dotnet build -nologo -v q stubs/CallCenter/CallCenter.csproj
	dotnet build -nologo -v q src/CCRSAppServer/CCRSAppServer.csproj

test: build
	scripts/startdb.sh
	scripts/certs.sh
	LD_LIBRARY_PATH=$(LIB) dotnet test -nologo tests/CCRSAppSvr.Tests

.PHONY: build test
