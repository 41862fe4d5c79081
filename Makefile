# Builds, tests and starts the player on Debian, where Windows Forms runs under Mono.
SHELL := /bin/bash
# libVLC 3.0.24, as the player's VLC-3.0.24 folder says, gcc for the kernel32 stand-in, and what
# the portal stand-in's certificates need.
DEBS := mono-complete ca-certificates-mono xvfb xauth libvlc5 vlc-plugin-base vlc-plugin-video-output gcc libc6-dev openssl
EXE := bin/Debug/net48/Player.exe
# Without a display the player and the tests run on a virtual one.
SCREEN = $(if $(DISPLAY),,xvfb-run -a -s "-screen 0 1280x800x24")
# No sound card here: ALSA's default device is its null plugin.
export ALSA_CONFIG_PATH := $(CURDIR)/stubs/asound.conf
PORTAL := stubs/portal/bin/Debug/net10.0/Portal.dll
TLS := stubs/portal/bin/tls
# Runs $(1) with the portal stand-in in the background, started with the arguments $(2), and
# stops the portal afterwards by its pid.
with_portal = dotnet $(PORTAL) --tls $(TLS) $(2) & pid=$$!; trap "kill $$pid" EXIT; \
	for i in $$(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && break; sleep 0.2; done; $(1)

.PHONY: deps build portal test run
deps:
	@missing=$$(for p in $(DEBS); do dpkg -s $$p >/dev/null 2>&1 || echo $$p; done); \
	if [ -n "$$missing" ]; then apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends $$missing; fi

build: deps
	dotnet build Player.csproj

# The portal's names point at this machine, and its CA, made here once, is trusted by Mono: Debian's
# update-ca-certificates hands it to cert-sync. Each CA gets a name of its own, so that the CAs of
# several checkouts stand side by side and Mono never keeps an older one in a newer one's place.
portal: deps
	dotnet build stubs/portal/Portal.csproj
	grep -q "device-portal.example" /etc/hosts || echo "127.0.0.1 device-portal.example portal.example" >> /etc/hosts
	if [ ! -f $(TLS)/server.crt ]; then id=$$(date +%s%N) && mkdir -p $(TLS) && cd $(TLS) && \
	  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Player portal stand-in CA $$id" -keyout ca.key -out ca.crt && \
	  openssl req -newkey rsa:2048 -nodes -subj "/CN=device-portal.example" -keyout server.key -out server.csr && \
	  echo "subjectAltName=DNS:device-portal.example,DNS:portal.example" > san.ext && \
	  openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 -extfile san.ext -out server.crt && \
	  cp ca.crt /usr/local/share/ca-certificates/player-portal-stand-in-$$id.crt && update-ca-certificates; fi

# The tests keep their data in a folder of their own, not in the user's. The portal announces a
# test setup as build 176.
test: portal
	{ printf MZ; head -c 4094 /dev/urandom; } > stubs/portal/bin/setup-176.exe
	$(call with_portal,XDG_DATA_HOME=$$(mktemp -d) $(SCREEN) dotnet test tests/Player.Tests.csproj,--setup stubs/portal/bin/setup-176.exe --build 176)

# make run SETUP=FILE BUILD=N starts the portal announcing that setup as an update.
run: build portal
	$(call with_portal,$(SCREEN) mono $(EXE),$(if $(SETUP),--setup $(SETUP) --build $(BUILD)))
