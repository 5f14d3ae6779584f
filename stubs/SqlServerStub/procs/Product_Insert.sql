INSERT INTO Products (Name, Price) VALUES (@Name, @Price);
