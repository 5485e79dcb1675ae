#!/bin/sh
# 대역(stand-in): fpgaFC 펌웨어 저장소(firmware/sitl에서 fc_sitl을 빌드한다) — 여기서는 얻을 수 없는 바깥 코드다.
# SITL 탭의 가져오기 → 빌드 → 실행을 해 볼 수 있게, 주어진 폴더에 작은 git 저장소(가지 fw-layered)를 만든다.
# 그 firmware/sitl/build_sitl.sh는 FcSitl 대역을 빌드하고, 그것을 띄우는 셸 래퍼 firmware/sitl/fc_sitl을 만든다.
# 쓰는 법: stubs/fc-firmware/make-repo.sh <폴더>
set -e
[ $# -eq 1 ] || { echo "usage: $0 <folder>" >&2; exit 2; }
fcsitl=$(cd "$(dirname "$0")/../FcSitl" && pwd)
mkdir -p "$1/firmware/sitl"
cd "$1"

cat > firmware/sitl/build_sitl.sh <<SCRIPT
#!/bin/sh
# 대역: 펌웨어의 SITL 빌드. firmware 폴더에서 'sh sitl/build_sitl.sh'로 돈다(SITL_DEFS = 고른 보드 기능).
set -e
echo "build_sitl (stand-in): SITL_DEFS=\${SITL_DEFS:-}"
dotnet build "$fcsitl" -c Release -o sitl/out --nologo -v q -clp:ErrorsOnly
cat > sitl/fc_sitl <<'WRAPPER'
#!/bin/sh
# fc_sitl 대역: FcSitl을 자식으로 띄우고, TERM·INT를 자식에게 넘긴 뒤 그 종료 코드로 끝난다.
trap 'kill -TERM \$child 2>/dev/null' TERM INT
dotnet "\$(dirname "\$0")/out/FcSitl.dll" "\$@" &
child=\$!
wait \$child; code=\$?
kill -0 \$child 2>/dev/null && { wait \$child; code=\$?; }
exit \$code
WRAPPER
chmod +x sitl/fc_sitl
echo "build_sitl (stand-in): sitl/fc_sitl"
SCRIPT

printf 'sitl/out/\nsitl/fc_sitl\n' > firmware/.gitignore
git init -q -b fw-layered
git add -A
git -c user.name=fc-firmware -c user.email=fc-firmware@localhost commit -q -m "SITL stand-in"
echo "$(pwd)"
