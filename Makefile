# `make test` builds everything and runs the tests; `make run` starts the shell against the service stand-in.
OUT := src/bin/Debug/net48
TESTOUT := tests/bin/Debug/net48
RUN := $(CURDIR)/run
export PATH := $(CURDIR)/stubs:$(PATH)
ARCH := $(shell uname -m | sed 's/x86_64/x64/; s/aarch64/arm64/; s/i.86/x86/')
# The native stand-ins go beside the program, where Mono looks for them; Updater loads WinSparkle
# from <arch>/, a link to the same file, so both share one library.
native = gcc -shared -fPIC -o $(1)/libkernel32.so stubs/kernel32.c && \
	gcc -shared -fPIC -pthread -o $(1)/WinSparkle.dll stubs/winsparkle.c && \
	mkdir -p $(1)/$(ARCH) && ln -sf ../WinSparkle.dll $(1)/$(ARCH)/WinSparkle.dll

.PHONY: build test run
build:
	dotnet build src
	$(call native,$(OUT))

test:
	dotnet build tests
	$(call native,$(TESTOUT))
	xvfb-run -a dotnet test tests --no-build

run: export SWEEP_TOKEN_FILE = $(RUN)/ui-token
run: export SWEEP_UPDATE_FEED ?= $(CURDIR)/stubs/appcast.xml
run: build
	mkdir -p $(RUN)
	mono $(OUT)/Sweep.exe $(ARGS) &
	python3 stubs/sweep_service.py
