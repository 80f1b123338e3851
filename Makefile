# Builds the stand-ins (see README) into bin/, then the library, the example and the tests, and runs the tests.
CFLAGS = -shared -fPIC -O2 -Wall

test: stubs
	dotnet build example
	dotnet test tests

stubs: bin/libwinstub.so bin/plugins/pnm.spi bin/plugins/tar.spi

bin/libwinstub.so: stubs/winstub.c
	mkdir -p bin
	gcc $(CFLAGS) -o $@ $< -ldl

bin/plugins/%.spi: stubs/%.c
	mkdir -p bin/plugins
	gcc $(CFLAGS) -o $@ $<

.PHONY: test stubs
