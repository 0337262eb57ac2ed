-- The application login the programs use (README, Database), for restoring a backup on a new server.
CREATE USER IF NOT EXISTS 'callarel'@'localhost' IDENTIFIED BY 'callarel';
GRANT ALL ON *.* TO 'callarel'@'localhost';
