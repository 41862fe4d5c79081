# Builds, tests and starts the player on Debian, where Windows Forms runs under Mono.
# libVLC 3.0.24, as the player's VLC-3.0.24 folder says, and gcc for the kernel32 stand-in.
DEBS := mono-complete xvfb xauth libvlc5 vlc-plugin-base gcc libc6-dev
EXE := bin/Debug/net48/Player.exe
# Without a display the player and the tests run on a virtual one.
SCREEN = $(if $(DISPLAY),,xvfb-run -a -s "-screen 0 1280x800x24")
# No sound card here: ALSA's default device is its null plugin.
export ALSA_CONFIG_PATH := $(CURDIR)/stubs/asound.conf

.PHONY: deps build test run
deps:
	@missing=$$(for p in $(DEBS); do dpkg -s $$p >/dev/null 2>&1 || echo $$p; done); \
	if [ -n "$$missing" ]; then apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends $$missing; fi

build: deps
	dotnet build Player.csproj

# The tests keep their data in a folder of their own, not in the user's.
test: deps
	XDG_DATA_HOME=$$(mktemp -d) $(SCREEN) dotnet test tests/Player.Tests.csproj

run: build
	$(SCREEN) mono $(EXE)
