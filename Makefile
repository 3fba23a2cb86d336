# make test: builds everything and runs the tests under Xvfb.
# make run:  builds, lays out an install root in run/ with the stand-ins, and starts the launcher.
RUN ?= run
OUT = src/bin/Debug/net48
STUBS = stubs/GHM stubs/ghmvk_bake stubs/NativeWTDECompiler
export MONO_IOMAP = all

.PHONY: build test run
build:
	dotnet build -nologo -v q src
	for s in $(STUBS); do dotnet build -nologo -v q $$s || exit 1; done

# -noreset: Mono's WinForms opens and closes a first X connection; if that leaves Xvfb with no client, Xvfb
# resets, and the connection the UI thread opens next can fail.
test:
	xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" dotnet test -nologo tests/GHMetallicaLauncher.Tests

run: build
	mkdir -p "$(RUN)/shaders" "$(RUN)/Tools/NativeWTDECompiler"
	cp "$(OUT)/GH Metallica Launcher.exe" "$(OUT)/GH Metallica Launcher.exe.config" "$(RUN)/"
	[ -f "$(RUN)/ghm-launcher.toml" ] || cp src/ghm-launcher.toml "$(RUN)/"
	cp stubs/GHM/bin/Debug/net48/GHM.exe "$(RUN)/"
	cp stubs/ghmvk_bake/bin/Debug/net48/ghmvk_bake.exe "$(RUN)/shaders/"
	cp stubs/NativeWTDECompiler/bin/Debug/net48/GHWoRNativeWTDECompiler.exe "$(RUN)/Tools/NativeWTDECompiler/"
	for f in rexruntime.dll rexgpu-ghmvk.dll; do [ -f "$(RUN)/$$f" ] || echo "placeholder: $$f" > "$(RUN)/$$f"; done
	cd "$(RUN)" && PATH="$(CURDIR)/stubs/bin:$$PATH" mono "GH Metallica Launcher.exe"
