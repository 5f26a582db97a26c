#!/usr/bin/env python3
# Writes public_suffix_rules.txt (embedded in the app, read by PublicSuffix.cs) from Debian's
# publicsuffix package: one rule a line, comments and blank lines dropped, Unicode rules in their
# ASCII (punycode) form, as hosts are looked up by Uri.IdnHost.
#   apt-get install -y publicsuffix && python3 make_public_suffix_rules.py
import os, sys

source = sys.argv[1] if len(sys.argv) > 1 else "/usr/share/publicsuffix/public_suffix_list.dat"
target = os.path.join(os.path.dirname(os.path.abspath(__file__)), "public_suffix_rules.txt")
rules = []
with open(source, encoding="utf-8") as f:
    for line in f:
        rule = line.split()[0] if line.strip() else ""
        if rule and not rule.startswith("//"):
            rules.append(rule.lower() if rule.isascii() else rule.encode("idna").decode("ascii"))
with open(target, "w", encoding="ascii", newline="\n") as f:
    f.write("\n".join(rules) + "\n")
print(f"{len(rules)} rules -> {target}")
