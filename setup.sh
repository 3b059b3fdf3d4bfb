#!/bin/sh
# Installs Mono with a 32-bit runtime beside it, and builds the kernel32.dll stand-in.
# Safe to run again. The 32-bit runtime lands in .mono32/, outside git.
set -e
cd "$(dirname "$0")"
case "$(dpkg --print-architecture)" in
  arm64) arch=armhf; cc=arm-linux-gnueabihf-gcc; ccpkg=gcc-arm-linux-gnueabihf; ccflags= ;;
  *) arch=i386; cc=gcc; ccpkg=gcc-multilib; ccflags=-m32 ;;
esac
dpkg --add-architecture $arch
apt-get update
apt-get install -y mono-devel libmono-microsoft-visualc10.0-cil $ccpkg \
  libc6:$arch libgssapi-krb5-2:$arch zlib1g:$arch
if [ ! -x .mono32/usr/bin/mono-sgen ]; then
  rm -rf .mono32 && mkdir -p .mono32/deb
  (cd .mono32/deb && apt-get download mono-runtime-sgen:$arch mono-runtime-common:$arch)
  for deb in .mono32/deb/*.deb; do dpkg -x "$deb" .mono32; done
fi
sed "s|\$mono_libdir|$PWD/.mono32/usr/lib|g" /etc/mono/config > .mono32/config
mkdir -p .mono32/bin
cat > .mono32/bin/mono <<EOS
#!/bin/sh
LD_LIBRARY_PATH="$PWD/.mono32" MONO_CONFIG="$PWD/.mono32/config" exec "$PWD/.mono32/usr/bin/mono-sgen" "\$@"
EOS
chmod +x .mono32/bin/mono
$cc $ccflags -shared -fPIC -o .mono32/libkernel32.so stubs/kernel32.c -lpthread
