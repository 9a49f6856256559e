Placeholder for Setup-Host.ps1, not in this repository.
