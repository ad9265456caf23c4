# `make test` builds everything and runs the tests; `make run` starts the shell against the service stand-in.
OUT := src/bin/Debug/net48
TESTOUT := tests/bin/Debug/net48
RUN := $(CURDIR)/run
export PATH := $(CURDIR)/stubs:$(PATH)
# The native stand-ins go beside Sweep.exe, where Mono looks for them.
native = gcc -shared -fPIC -o $(1)/libkernel32.so stubs/kernel32.c

.PHONY: build test run
build:
	dotnet build src
	$(call native,$(OUT))

test:
	dotnet build tests
	$(call native,$(TESTOUT))
	xvfb-run -a dotnet test tests --no-build

run: export SWEEP_TOKEN_FILE = $(RUN)/ui-token
run: build
	mkdir -p $(RUN)
	mono $(OUT)/Sweep.exe $(ARGS) &
	python3 stubs/sweep_service.py
