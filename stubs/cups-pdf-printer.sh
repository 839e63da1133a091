#!/usr/bin/env bash
# Stand-in for a real printer: starts this machine's CUPS server (Debian's cups) if it is not
# running and adds the cups-pdf queue "PDF" as the default printer. Every job printed to it ends
# as a PDF file in /var/spool/cups-pdf/ (ANONYMOUS/ or the user's ~/PDF, as cups-pdf.conf says).
# Needs the packages cups and printer-driver-cups-pdf.
set -u
command -v cupsd >/dev/null || { echo "cups-pdf-printer: cupsd is not installed" >&2; exit 1; }
if ! lpstat -r 2>/dev/null | grep -q "is running"; then
  cupsd
  for _ in $(seq 1 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.2; done
fi
if ! lpstat -v PDF >/dev/null 2>&1; then
  lpadmin -p PDF -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
fi
lpadmin -d PDF
cupsenable PDF 2>/dev/null; cupsaccept PDF 2>/dev/null
echo "printer PDF ready; its PDFs land in /var/spool/cups-pdf/"
