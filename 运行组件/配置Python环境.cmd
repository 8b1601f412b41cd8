@echo off
chcp 65001 >nul
setlocal
rem 原仓库缺少此脚本：按“程序设置 → 配置文件夹 Python”按钮（OpenPythonSetup）重新编写。
rem 在“运行组件\python”建立独立的 Python 环境并安装 numpy（神经网络训练需要）。
rem 地面站启动时会自动使用“运行组件\python\Scripts\python.exe”。
cd /d "%~dp0"
set "ENV=%~dp0python"
set "PY=%ENV%\Scripts\python.exe"
if exist "%ENV%\python.exe" set "PY=%ENV%\python.exe"
if exist "%PY%" goto install
set "BASE="
where py >nul 2>nul && set "BASE=py -3"
if not defined BASE where python >nul 2>nul && set "BASE=python"
if not defined BASE (
  echo 未找到 Python。请先安装 Python 3（安装时勾选 Add python.exe to PATH），再重新运行本程序。
  pause
  exit /b 1
)
echo 正在创建 Python 环境：%ENV%
%BASE% -m venv "%ENV%"
if errorlevel 1 (
  echo 创建 Python 环境失败。
  pause
  exit /b 1
)
:install
echo 正在安装 numpy ...
"%PY%" -m pip install numpy
if errorlevel 1 (
  echo numpy 安装失败，请检查网络后重试。
  pause
  exit /b 1
)
"%PY%" -c "import numpy, sys; print('Python', sys.version.split()[0], ' numpy', numpy.__version__)"
echo.
echo 配置完成：%PY%
echo 重新启动地面站后会自动使用此 Python；如已在“选择 Python 解释器”中指定了其他解释器，请改选此路径。
pause
