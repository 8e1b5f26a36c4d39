# GpuMemTool 主脚本（由启动器 GpuMemTool.exe 释放并执行）
# ------------------------------------------------------------------
# 需兼容 Windows PowerShell 5.1。
#   -SelfTest   列出 GPU Compute 进程后退出（自检）
#   -KillPid n  终止指定的 GPU Compute 进程
#   无参数       显示窗口
#   -Elevated   启动器的内部标记，始终传入
param(
    [switch]$Elevated,
    [switch]$SelfTest,
    [int]$KillPid
)

$ErrorActionPreference = 'Stop'
$Title = 'GPU 显存释放工具'

# 通过 nvidia-smi 查询 GPU Compute 进程，每行一个：pid, 进程名, 已用显存(MiB)
function Get-GpuComputeProcesses {
    $lines = & nvidia-smi --query-compute-apps=pid,process_name,used_memory --format=csv,noheader,nounits
    if ($LASTEXITCODE -ne 0) { throw "nvidia-smi 执行失败（退出码 $LASTEXITCODE）" }
    foreach ($line in $lines) {
        # 进程名里可能含逗号，只按首尾两个逗号切分
        if ($line -match '^\s*(\d+)\s*,\s*(.*?)\s*,\s*([^,]*?)\s*$') {
            # WDDM 模式下显存一栏可能是 [N/A]，原样保留
            [pscustomobject]@{ Pid = [int]$Matches[1]; Name = $Matches[2]; MiB = $Matches[3] }
        }
    }
}

# 终止一个 GPU Compute 进程，返回被终止进程的信息；不在列表中或终止失败时抛出异常
function Stop-GpuComputeProcess([int]$ProcessId) {
    $target = Get-GpuComputeProcesses | Where-Object { $_.Pid -eq $ProcessId } | Select-Object -First 1
    if (-not $target) { throw "PID $ProcessId 不是 GPU Compute 进程" }
    Stop-Process -Id $ProcessId -Force
    $target
}

function Show-MainWindow {
    Add-Type -AssemblyName System.Windows.Forms
    Add-Type -AssemblyName System.Drawing

    $form = New-Object System.Windows.Forms.Form
    $form.Text = $Title
    $form.Size = New-Object System.Drawing.Size(620, 400)
    $form.StartPosition = 'CenterScreen'

    $list = New-Object System.Windows.Forms.ListView
    $list.View = 'Details'
    $list.FullRowSelect = $true
    $list.Dock = 'Fill'
    [void]$list.Columns.Add('PID', 80)
    [void]$list.Columns.Add('进程名', 380)
    [void]$list.Columns.Add('显存 (MiB)', 110)

    $panel = New-Object System.Windows.Forms.FlowLayoutPanel
    $panel.Dock = 'Bottom'
    $panel.Height = 40
    $panel.FlowDirection = 'RightToLeft'
    $btnKill = New-Object System.Windows.Forms.Button
    $btnKill.Text = '结束选中进程'
    $btnKill.AutoSize = $true
    $btnRefresh = New-Object System.Windows.Forms.Button
    $btnRefresh.Text = '刷新'
    $btnRefresh.AutoSize = $true
    $panel.Controls.AddRange(@($btnKill, $btnRefresh))

    # 重新填充列表；查询失败时弹窗，窗口保持打开
    $fill = {
        $list.Items.Clear()
        try {
            foreach ($p in Get-GpuComputeProcesses) {
                $item = New-Object System.Windows.Forms.ListViewItem([string]$p.Pid)
                [void]$item.SubItems.Add([string]$p.Name)
                [void]$item.SubItems.Add([string]$p.MiB)
                [void]$list.Items.Add($item)
            }
        } catch {
            [void][System.Windows.Forms.MessageBox]::Show($_.Exception.Message, $Title, 'OK', 'Error')
        }
    }

    $btnRefresh.add_Click({ & $fill })
    $btnKill.add_Click({
        foreach ($item in @($list.SelectedItems)) {
            try {
                [void](Stop-GpuComputeProcess ([int]$item.Text))
            } catch {
                [void][System.Windows.Forms.MessageBox]::Show($_.Exception.Message, $Title, 'OK', 'Error')
            }
        }
        & $fill
    })
    $form.add_Shown({ & $fill })

    $form.Controls.Add($list)
    $form.Controls.Add($panel)
    [void]$form.ShowDialog()
}

if ($SelfTest) {
    try {
        $procs = @(Get-GpuComputeProcesses)
    } catch {
        [Console]::Error.WriteLine('自检失败：' + $_.Exception.Message)
        exit 1
    }
    foreach ($p in $procs) { Write-Output ('PID {0}  {1}  {2} MiB' -f $p.Pid, $p.Name, $p.MiB) }
    Write-Output ('自检通过：共 {0} 个 GPU Compute 进程' -f $procs.Count)
    exit 0
}

if ($PSBoundParameters.ContainsKey('KillPid')) {
    try {
        $p = Stop-GpuComputeProcess $KillPid
    } catch {
        [Console]::Error.WriteLine($_.Exception.Message)
        exit 1
    }
    Write-Output ('已结束进程 PID {0}（{1}），释放显存 {2} MiB' -f $p.Pid, $p.Name, $p.MiB)
    exit 0
}

Show-MainWindow
exit 0
