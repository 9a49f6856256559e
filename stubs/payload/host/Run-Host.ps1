Placeholder for Run-Host.ps1, not in this repository.
