Placeholder for worker.mjs, not in this repository.
