# make test: install what is missing, build, run the tests under Xvfb.
# make run:  start the note server stand-in and MemoFloat (setup view: the address, user, password below).
OUT = src/bin/Debug/net48
PORT = 8765
USER = admin
PASSWORD = memo

deps:
	command -v mono && command -v xvfb-run && command -v xauth && command -v gcc && fc-list | grep -q WenQuanYi || \
	  (apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete xvfb xauth fonts-wqy-microhei gcc)

build: deps
	dotnet build src -nologo
	gcc -shared -fPIC -o $(OUT)/libuser32.so stubs/win32.c
	cp $(OUT)/libuser32.so $(OUT)/libkernel32.so

# The tests clear the settings folder, so they get one of their own.
test: build
	XDG_CONFIG_HOME=$$(mktemp -d) LD_LIBRARY_PATH=$(CURDIR)/$(OUT) xvfb-run -a -s "-screen 0 1280x800x24" dotnet test tests -nologo

run: build
	@echo "setup view: server http://127.0.0.1:$(PORT)  user $(USER)  password $(PASSWORD)"
	python3 stubs/noteserver.py $(PORT) $(USER) $(PASSWORD) & server=$$!; \
	  mono $(OUT)/MemoFloat.exe; kill $$server

.PHONY: deps build test run
