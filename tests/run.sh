#!/usr/bin/env bash
# 构建后像用户一样在 mono 下运行 GpuMemTool.exe：stubs/ 在 PATH 上，
# 用临时 HOME（Mono 的 LocalApplicationData 即 $HOME/.local/share），以 sleep 进程充当 GPU 进程。
cd "$(dirname "$0")/.." || exit 1
dotnet build src/GpuMemTool.csproj -nologo -v q || exit 1

root=$PWD
exe=$root/src/bin/Debug/net48/GpuMemTool.exe
tools=$HOME/.dotnet/tools
tmp=$(mktemp -d)
sleep 300 & gpu=$!
sleep 300 & other=$!
trap 'kill $gpu $other 2>/dev/null; rm -rf "$tmp"' EXIT
export HOME=$tmp/home NVIDIA_SMI_PIDS=$gpu
unset XDG_DATA_HOME
mkdir -p "$HOME" "$tmp/nosmi"
ln -s "$root/stubs/powershell.exe" "$tmp/nosmi/powershell.exe"
script=$HOME/.local/share/GpuMemTool/GpuMemTool.ps1

passed=0 failed=0
check() { # 名称 条件...
  local name=$1; shift
  if "$@"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $name"; fi
}
run() { PATH="$root/stubs:$tools:$PATH" mono "$exe" "$@" > "$tmp/out" 2>&1; }
alive() { [ -e "/proc/$1" ] && ! grep -q '^State:.*Z' "/proc/$1/status"; }
gone() { ! alive "$1"; }

run -SelfTest; rc=$?
check "-SelfTest 退出码 0" [ $rc -eq 0 ]
check "-SelfTest 列出 GPU 进程" grep -q "PID $gpu " "$tmp/out"
check "释放的脚本与源文件一致" cmp -s "$script" src/GpuMemTool.ps1

before=$(stat -c %y "$script")
run -Elevated -SelfTest; rc=$?
check "用户输入的 -Elevated -SelfTest 通过" [ $rc -eq 0 ]
check "内容未变时不覆盖" [ "$before" = "$(stat -c %y "$script")" ]
echo '# changed' >> "$script"
run -SelfTest
check "内容变化时重新写入" cmp -s "$script" src/GpuMemTool.ps1

PATH="$tmp/nosmi:$tools:/usr/bin:/bin" mono "$exe" -SelfTest > "$tmp/out" 2>&1; rc=$?
check "没有 nvidia-smi 时自检退出码 1" [ $rc -eq 1 ]

run -KillPid $other; rc=$?
check "-KillPid 非 GPU 进程被拒绝" [ $rc -ne 0 ]
check "非 GPU 进程仍在运行" alive $other
run -KillPid $gpu; rc=$?
check "-KillPid GPU 进程退出码 0" [ $rc -eq 0 ]
sleep 0.5
check "GPU 进程已结束" gone $gpu

# 非管理员（mono 下的 nobody）无参数启动：只请求一次提升，新副本带 -Elevated 运行
user=$tmp/user
mkdir -m 777 "$user"; cp "$exe" "$user/"; chmod o+x "$tmp"
HOME=$user setpriv --reuid=nobody --regid=nogroup --clear-groups env -u DISPLAY mono "$user/GpuMemTool.exe"
sleep 2; pkill -f "$user/GpuMemTool.exe"; sleep 0.5; pkill -f "$user/GpuMemTool.exe"
log=$user/.local/share/GpuMemTool/launcher.log
check "非管理员只请求一次提升" [ "$(grep -c 'elevation requested' "$log")" -eq 1 ]
check "提升后的副本带 -Elevated" grep -q 'flagged=True' "$log"

echo "$passed passed, $failed failed"
[ $failed -eq 0 ]
