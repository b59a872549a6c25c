"""A sample package."""
