-- The SQL connector's example schema and rows on PostgreSQL (databaseType 1, and 4 through the
-- ODBC stand-in): queues (the root table, primary key id), agents (joined to a queue by queue_id,
-- nested as a child table) and attachments (file content per queue). Run in an empty or example database; recreates the tables.
DROP TABLE IF EXISTS attachments;
DROP TABLE IF EXISTS agents;
DROP TABLE IF EXISTS queues;

CREATE TABLE queues (
    id INT PRIMARY KEY,
    name VARCHAR(50) NOT NULL,
    waiting INT NOT NULL,
    opened TIMESTAMP NOT NULL,
    longest_wait INTERVAL NOT NULL
);

CREATE TABLE agents (
    id INT PRIMARY KEY,
    queue_id INT NOT NULL,
    name VARCHAR(50) NOT NULL,
    FOREIGN KEY (queue_id) REFERENCES queues (id)
);

CREATE TABLE attachments (
    id INT PRIMARY KEY,
    queue_id INT NOT NULL,
    filename VARCHAR(100) NOT NULL,
    content BYTEA NOT NULL,
    FOREIGN KEY (queue_id) REFERENCES queues (id)
);

INSERT INTO queues VALUES
    (1, 'Sales', 4, '2026-12-01 08:00:00', '00:01:30'),
    (2, 'Support', 0, '2026-12-02 09:30:00', '00:00:00'),
    (3, 'Billing', 12, '2026-12-03 10:00:00', '00:05:10'),
    (4, 'Returns', 7, '2026-12-04 11:15:00', '00:02:00'),
    (5, 'Sales Europe', 21, '2026-12-05 12:45:00', '00:03:20');

INSERT INTO agents VALUES
    (1, 1, 'Anna'),
    (2, 1, 'Ben'),
    (3, 2, 'Carla'),
    (4, 3, 'Dirk'),
    (5, 3, 'Eva');

INSERT INTO attachments VALUES
    (1, 1, 'sales.txt', convert_to('Sales handbook', 'UTF8')),
    (2, 2, 'support.txt', convert_to('Support rota', 'UTF8'));
