#!/bin/sh
# Stand-in installer for the JalnoRia corp Windows setup, served by the control-plane stand-in's update feed.
echo "Stand-in installer: nothing to install on this machine."
