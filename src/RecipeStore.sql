-- The recipe store that AutomationService reads: ids are GUIDs in lower-case text.
CREATE TABLE Recipe (
    Id TEXT PRIMARY KEY,
    Contents TEXT NOT NULL,
    IsTemporary INTEGER NOT NULL
);
