#!/bin/sh
# The sample application: records that it was started.
date > started.txt
