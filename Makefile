# Builds both parts, the native stand-ins of stubs/ and the tests, then runs the tests under Mono.
OUT = tests/bin/Debug/net48
XUNIT = $(shell dotnet nuget locals global-packages --list | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
STUBS = $(patsubst stubs/%.c,$(OUT)/lib%.so,$(wildcard stubs/*.c))

.PHONY: build stubs test
build:
	dotnet build tests/RalneraFAIM.Tests.csproj
	$(MAKE) stubs

stubs: $(STUBS)

# The other stand-ins are linked against libfaim.so, which holds what they share.
$(OUT)/lib%.so: stubs/%.c $(wildcard stubs/*.h)
	gcc -shared -fPIC -Wall -O2 -o $@ $< $(if $(filter faim,$*),,-L$(OUT) -lfaim -Wl,-rpath,'$$ORIGIN')

$(OUT)/libfaim_skeleton_tracking.so: $(OUT)/libfaim.so

test: build
	cd $(OUT) && mono "$(XUNIT)" RalneraFAIM.Tests.dll -noshadow
