# Stand-in for gui/script_gui.py of the PyMCS Python package, which is not available here.
# The launcher (010_PyMCSLauncher) starts: <python> -E <app>/PyMCS/gui/script_gui.py <script>
# This runs <script> as the main module with the remaining arguments, and shows no window of its own.
import runpy
import sys

if __name__ == "__main__":
    sys.argv = sys.argv[1:]
    runpy.run_path(sys.argv[0], run_name="__main__")
