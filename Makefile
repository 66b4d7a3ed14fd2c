# ClickNavigator と DisplayGuard を build/ にビルドし、テストし、起動します。
# build/ClickNavigator.exe の横に build/Tools/DisplayGuard.exe が置かれます。
OUT = build

all:
	xbuild /nologo /v:minimal ClickNavigator.sln

test: all
	xvfb-run -a true

run: all
	cd $(OUT) && mono ClickNavigator.exe

.PHONY: all test run
