#!/bin/sh
# Stand-in for FINDLOCALIP.bat: shows this machine's IP addresses for the user to type on the device.
echo FINDLOCALIP.bat $(hostname -I) | tee -a stand-ins.log
