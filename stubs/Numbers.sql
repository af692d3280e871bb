CREATE TABLE Numbers ([Number] TEXT, [Name] TEXT, Rate_EK REAL, Price_EUR REAL);
