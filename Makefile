# ClickNavigator と DisplayGuard を build/ にビルドし、テストし、起動します。
# build/ClickNavigator.exe の横に build/Tools/DisplayGuard.exe が置かれます。
OUT = build

all: $(OUT)/libuser32.so
	xbuild /nologo /v:minimal ClickNavigator.sln
	cp stubs/user32/ClickNavigator.exe.config $(OUT)/

# Windows の user32.dll の代わり (stubs/user32)
$(OUT)/libuser32.so: stubs/user32/user32.c
	mkdir -p $(OUT)
	gcc -shared -fPIC -O2 -Wall -o $@ $< -lX11 -lpthread

test: all
	xvfb-run -a mono $(OUT)/ClickNavigator.Tests.exe

run: all
	cd $(OUT) && mono ClickNavigator.exe

.PHONY: all test run
